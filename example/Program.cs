/*
 * Loads a device description from the path given first, tries to open it against the digests in
 * both ChecksumManager lists and falls back to an unchecked instance, then prints each parameter
 * and applies each MNEMO=VALUE argument in order. Read gathers each parameter's attributes through
 * many wrapper queries into one Parameter, and Scale formats its numbers. Every string buffer the
 * wrapper returns goes through Take, which copies it and then hands it back to ReleaseStringMemory
 * on the same instance. The exit code is 2 with no arguments, 1 when loading fails and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ps3Interpreter.Example
{
    /// <summary>
    /// Prints every parameter of a device description, then writes the MNEMO=VALUE pairs given
    /// after it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <description file> [MNEMO=VALUE ...]");
                return 2;
            }

            // A non-zero handle means the file's digest is found in the concatenated list; zero is
            // treated only as "not approved", not as an error.
            IntPtr pam = Wrapper.pam_create_checked_instance(args[0], ChecksumManager.PossibleGHashKeys.Concat(ChecksumManager.PossibleWHashKeys));
            Console.WriteLine(pam != IntPtr.Zero ? "Approved by its checksum." : "Not approved by its checksum.");
            if (pam == IntPtr.Zero)
            {
                // The unchecked instance still has to pass load_device_description, so a bad path
                // is caught on the next step.
                pam = Wrapper.pam_create_instance(args[0]);
            }
            if (!Wrapper.load_device_description(pam))
            {
                // File.Exists separates a missing file from one that exists but cannot be read or
                // parsed.
                Console.Error.WriteLine("Cannot load " + args[0] + ": " + (File.Exists(args[0]) ? "it cannot be read or parsed." : "no such file."));
                Wrapper.pam_destroy_instance(pam);
                return 1;
            }

            // The mnemonics come back as one ';'-joined string, for example "ACC;CTRL;SPN";
            // RemoveEmptyEntries drops empty pieces, so an empty string prints no parameters.
            foreach (string mnemo in Take(pam, Wrapper.get_all_parameters_mnemos(pam)).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                Parameter parameter = Read(pam, mnemo);
                // The braces appear only for list parameters, for example " {0=STD, 2=PERF}".
                string list = parameter.PossibleValues.Count == 0 ? "" : " {" + string.Join(", ", parameter.PossibleValues.Select(v => v.Key + "=" + v.Value)) + "}";
                Console.WriteLine("{0,-6} {1} {2} {3} value {4} default {5} range {6}..{7} {8}{9}", parameter.Mnemo, parameter.Type, parameter.SafetyType, parameter.StorageType,
                    Scale(parameter, parameter.CurrentValue), Scale(parameter, parameter.DefaultValue), Scale(parameter, parameter.MinValue), Scale(parameter, parameter.MaxValue), parameter.UnitName, list);
            }

            foreach (string write in args.Skip(1))
            {
                string[] pair = write.Split('=');
                // Split('=') must give exactly two parts, so "A" and "A=1=2" are rejected; the
                // range -32768..65535 admits both signed and unsigned 16-bit values, and the
                // unchecked cast then keeps the bit pattern, turning -300 into 65236.
                if (pair.Length != 2 || !Int32.TryParse(pair[1], out int value) || value < Int16.MinValue || value > UInt16.MaxValue)
                {
                    Console.WriteLine(write + ": not MNEMO=VALUE");
                }
                else if (Wrapper.write_value(pam, unchecked((UInt16)value), pair[0]))
                {
                    Console.WriteLine(write + " accepted; modified: " + Take(pam, Wrapper.get_parameters_modified_during_the_last_writing_of_parameter_value(pam)));
                }
                else
                {
                    Console.WriteLine(write + " refused");
                }
            }

            Wrapper.pam_destroy_instance(pam);
            return 0;
        }

        /// <summary>
        /// Copies the ANSI text before releasing the buffer, so the returned string stays usable
        /// after the native memory is freed.
        /// </summary>
        private static string Take(IntPtr pam, IntPtr buffer)
        {
            string text = Marshal.PtrToStringAnsi(buffer);
            Wrapper.ReleaseStringMemory(pam, buffer);
            return text;
        }

        private static Parameter Read(IntPtr pam, string mnemo)
        {
            // The return values of the queries below are ignored, so a failed query leaves these
            // zero, false or IntPtr.Zero.
            Int32 type = 0, safety = 0, storage = 0, decimals = 0, count = 0;
            UInt16 minimum = 0, maximum = 0, defaultValue = 0, value = 0;
            bool signed = false;
            IntPtr unit = IntPtr.Zero, values = IntPtr.Zero, name = IntPtr.Zero;
            Wrapper.get_types(pam, ref type, ref safety, ref storage, mnemo);
            Wrapper.get_range(pam, ref minimum, ref maximum, mnemo);
            Wrapper.get_default_value(pam, ref defaultValue, mnemo);
            Wrapper.read_value(pam, ref value, mnemo);
            Wrapper.get_number_of_decimals(pam, ref decimals, mnemo);
            Wrapper.is_signed(pam, ref signed, mnemo);
            Wrapper.get_unit_mnemonic(pam, mnemo, ref unit);
            // Reinterprets the raw 16 bits as Int16 only for signed parameters: 65236 becomes -300
            // when signed and stays 65236 otherwise.
            Func<UInt16, int> number = v => signed ? (Int16)v : v;

            Parameter parameter = new Parameter
            {
                Mnemo = mnemo,
                Type = (Parameter.enumType)type,
                SafetyType = (Parameter.enumSafetyType)safety,
                StorageType = (Parameter.enumStorageType)storage,
                MinValue = number(minimum),
                MaxValue = number(maximum),
                DefaultValue = number(defaultValue),
                CurrentValue = number(value),
                NbDecimal = (uint)decimals,
                IsSigned = signed,
                UnitName = Take(pam, unit),
                PossibleValues = new Dictionary<int, string>()
            };
            // values points to count 16-bit entries, and entry i pairs with list mnemonic i, read
            // at byte offset 2*i.
            Wrapper.get_possible_list_values(pam, ref count, ref values, mnemo);
            for (int i = 0; i < count; i++)
            {
                Wrapper.get_one_list_mnemonic(pam, i, mnemo, ref name);
                // If two entries map to the same number, the later mnemonic replaces the earlier
                // one.
                parameter.PossibleValues[number((UInt16)Marshal.ReadInt16(values, 2 * i))] = Take(pam, name);
            }
            return parameter;
        }

        private static string Scale(Parameter parameter, int value)
        {
            // Divides by 10 to the power NbDecimal and prints that many decimals in invariant
            // culture, so a raw 30 with one decimal prints as "3.0".
            return (value / Math.Pow(10, parameter.NbDecimal)).ToString("F" + parameter.NbDecimal, CultureInfo.InvariantCulture);
        }
    }
}
