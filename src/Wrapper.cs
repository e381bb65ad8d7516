/*
 * Declares P/Invoke entry points into the native PS3Wrapper.dll and adds one managed helper that
 * checks the file before opening an instance. Native objects travel as opaque IntPtr handles,
 * which the caller passes back as the first argument of later calls. Several getters hand out
 * child handles: get_dictionary from an instance, and get_a_block, get_family and
 * get_DIC_applicative_function from a dictionary. Each of these has a release_ counterpart that
 * takes the parent handle and the child back. Many calls report success through a bool and return
 * their data through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ps3Interpreter
{
    public class Wrapper
    {
        /// <summary>
        /// Every DllImport below names this constant, so all entry points resolve from one library
        /// found through the normal DLL search order, and renaming it moves them all together.
        /// </summary>
        public const string wrapperPath = "PS3Wrapper.dll";

        #region Entry Point

        /// <summary>
        /// The path is marshalled as a COM BSTR, a length-prefixed wide string, rather than a plain
        /// char pointer.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern IntPtr pam_create_instance([MarshalAs(UnmanagedType.BStr)]String dllPath);

        [DllImport(wrapperPath)]
        public static extern uint pam_destroy_instance(IntPtr pPam);

        /// <summary>
        /// Creates the instance only when ChecksumValidator approves the file by its MD5 digest
        /// against one of dKeys; a file it refuses gives zero, as pam_create_instance may.
        /// </summary>
        public static IntPtr pam_create_checked_instance(String dllPath, IEnumerable<byte[]> dKeys)
        {
            // Only the selected branch of the conditional runs, so a refused file never reaches
            // the native call. Because both a refusal and a native failure give IntPtr.Zero, a
            // caller cannot tell them apart from the result alone.
            return ChecksumValidator.ValidateChecksum(dllPath, dKeys) ? pam_create_instance(dllPath) : IntPtr.Zero;
        }


        #endregion


        #region IPam Methods Declaration

        /// <summary>
        /// With no MarshalAs on the return, bool is marshalled as a four-byte Win32 BOOL, so any
        /// non-zero native int reads as true. The same applies to every bool result and ref bool
        /// argument in this class.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool load_device_description(IntPtr pPam);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_dictionary(IntPtr pIPam);

        [DllImport(wrapperPath)]
        public static extern bool release_dictionary(IntPtr pIPam, IntPtr pDico);

        [DllImport(wrapperPath)]
        public static extern bool back_to_factory_settings(IntPtr pIPam);

        [DllImport(wrapperPath)]
        public static extern bool disable_consistency(IntPtr pIPam);

        [DllImport(wrapperPath)]
        public static extern bool enable_consistency(IntPtr pIPam);

        [DllImport(wrapperPath)]
        public static extern bool release_PM_applicative_function(IntPtr pIPam, IntPtr pAppFct);

        /// <summary>
        /// The ref lets the native side write the 16-bit address straight into the caller's UInt16.
        /// The same out-through-ref pattern serves read_value, get_range and the other getters.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_address(IntPtr pIPam, ref UInt16 out_logical_address, [MarshalAs(UnmanagedType.BStr)]String in_mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool flush_errors(IntPtr pIPam);

        /// <summary>
        /// The value is a UInt16, so a caller holding an int, such as Parameter.CurrentValue, must
        /// convert it. In a checked context -1 throws OverflowException, while an unchecked cast
        /// sends 65535.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool write_value(IntPtr pIPam, UInt16 value_of_parameter, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool read_value(IntPtr pIPam, ref UInt16 out_value_of_parameter, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// The three codes come back as raw Int32 values; casting them to Parameter's enums is a
        /// plain numeric conversion, so a code with no matching member still casts without error.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_types(IntPtr pIPam, ref Int32 out_parameter_type, ref Int32 out_safety_type, ref Int32 out_storage_type, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool get_range(IntPtr pIPam, ref UInt16 minimum, ref UInt16 maximum, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// The native side fills both number_of_values and values_buffer. The buffer arrives as a
        /// bare pointer, so managed code must read it through Marshal or unsafe code, using that
        /// count.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_possible_list_values(IntPtr pIPam, ref Int32 number_of_values, ref IntPtr values_buffer, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool get_producer_affected_values(IntPtr pIPam, ref Int32 number_of_values, ref IntPtr values_buffer, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// Unlike the two calls above, values_buffer here is a ref to a single UInt16, so the
        /// native side receives the address of that one managed value.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_producer_default_values(IntPtr pIPam, ref int number_of_values, ref UInt16 values_buffer, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool get_default_value(IntPtr pIPam, ref UInt16 default_value, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool is_known_by_a_device(IntPtr pIPam, ref bool out_is_known, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// The multiplier is an Int16, the only signed 16-bit output in this block, so it can carry
        /// a negative value where the unit index cannot.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_unit_drivecom(IntPtr pIPam, ref UInt16 out_unit_index, ref Int16 out_unit_multiplier, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// This mnemonic has no MarshalAs, so it goes as a null-terminated ANSI char pointer under
        /// the default DllImport CharSet, unlike the BSTR mnemonics elsewhere; get_unit_id is
        /// declared the same way.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern void get_unit_mnemonic(IntPtr pIPam, String mnemonic, ref IntPtr result);

        [DllImport(wrapperPath)]
        public static extern bool get_number_of_decimals(IntPtr pIPam, ref int out_number_of_decimals, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool is_signed(IntPtr pIPam, ref bool out_is_signed, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool get_number_of_list_mnemonics(IntPtr pIPam, ref int out_number_of_mnemonics, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// The void return carries no success flag, so whatever result holds afterward is all the
        /// call reports.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern void get_one_list_mnemonic(IntPtr pIPam, int index, [MarshalAs(UnmanagedType.BStr)]String mnemonic, ref IntPtr result);

        [DllImport(wrapperPath)]
        public static extern bool get_number_of_mixed_mnemonics(IntPtr pIPam, ref int out_number_of_mnemonics, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        /// <summary>
        /// One call yields two results for the given index: a returned pointer and a 16-bit value
        /// written through out_specific_value.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern IntPtr get_one_mixed_specific_value(IntPtr pIPam, ref UInt16 out_specific_value, int index, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern bool get_eeprom_gp_zone_mask_value(IntPtr pIPam, ref UInt16 eeprom_gp_zone_value, [MarshalAs(UnmanagedType.BStr)]String mnemonic);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_all_parameters_mnemos(IntPtr pIPam);

        /// <summary>
        /// IntPtr results such as the one from get_all_parameters_mnemos point to native memory
        /// that the garbage collector never frees. This call takes such a pointer back together
        /// with the instance handle.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern void ReleaseStringMemory(IntPtr pIPam, IntPtr pBuffer);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_parameters_modified_during_the_last_writing_of_parameter_value(IntPtr pIPam);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_unit_id(IntPtr pIPam, String mnemonic);

        /// <summary>
        /// All nine values travel as UInt16 and ProductName as a BSTR; the void return gives no
        /// success flag.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern void set_NCV_VCAL(IntPtr pIPam, UInt16 ncvValue, UInt16 vcalValue , UInt16 spnValue , UInt16 SFE1Value , UInt16 SFE2Value , UInt16 SFE3Value , UInt16 SFE4Value , UInt16 PWVUValue , UInt16 C1CTValue, [MarshalAs(UnmanagedType.BStr)]String ProductName);

        /// <summary>
        /// These file calls take a handle named pIUmasMb rather than pIPam, and each identifier is
        /// one byte, so each must fit 0 to 255.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool set_file_identifiers(IntPtr pIUmasMb, Byte type_, Byte sub_type_, Byte version_, Byte sub_version_);

        [DllImport(wrapperPath)]
        public static extern bool set_file_size(IntPtr pIUmasMb, UInt16 file_size_);

        /// <summary>
        /// A UInt16 size caps the value at 65535, the same width set_file_size accepts.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern UInt16 get_file_size(IntPtr pIUmasMb);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_file_buffer(IntPtr pIUmasMb);

        /// <summary>
        /// Besides its bool result, each transfer call writes a second flag through its ref bool,
        /// so a caller has two values to check.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool upload_file(IntPtr pIUmasMb, ref bool recreated_);

        [DllImport(wrapperPath)]
        public static extern bool download_file(IntPtr pIUmasMb, ref bool analysed_);


        // Method for IDico
        [DllImport(wrapperPath)]
        public static extern Byte get_version(IntPtr pIDico);

        [DllImport(wrapperPath)]
        public static extern Byte get_evolution_index(IntPtr pIDico);

        [DllImport(wrapperPath)]
        public static extern Byte get_PAM_evolution_index(IntPtr pIDico);

        /// <summary>
        /// The block count is a Byte and get_a_block takes a Byte index, so at most 256 index
        /// values can be addressed.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern Byte get_number_of_blocks(IntPtr pIDico);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_a_block(IntPtr pIDico, Byte index);

        [DllImport(wrapperPath)]
        public static extern bool release_block(IntPtr pIDico, IntPtr pIDicoBlockToRelease);

        /// <summary>
        /// Applicative functions and families are counted and indexed with int, unlike blocks, so
        /// their range is not capped at one byte.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern int get_number_of_applicative_functions(IntPtr pIDico);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_DIC_applicative_function(IntPtr pIDico, int index);

        [DllImport(wrapperPath)]
        public static extern bool release_DIC_applicative_function(IntPtr pIDico, IntPtr pIAppFctToRelease);

        [DllImport(wrapperPath)]
        public static extern int get_number_of_families(IntPtr pIDico);

        [DllImport(wrapperPath)]
        public static extern IntPtr get_family(IntPtr pIDico, int index);

        [DllImport(wrapperPath)]
        public static extern bool release_family(IntPtr pIDico, IntPtr pIFamilyToRelease);


        // Methods for IFamily
        [DllImport(wrapperPath)]
        public static extern UInt16 get_FAM_identifier(IntPtr pIFamily);

        [DllImport(wrapperPath)]
        public static extern int get_FAM_number_of_parameters(IntPtr pIFamily);

        /// <summary>
        /// The address comes back as a UInt16, the same width as get_address's output and the
        /// address know_FAM_a_parameter takes, so addresses from these sources compare directly.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern bool get_FAM_parameter_address_by_index(IntPtr pIFamily, ref UInt16 out_parameter_address, int index);

        [DllImport(wrapperPath)]
        public static extern bool know_FAM_a_parameter(IntPtr pIFamily, UInt16 parameter_address);


        // Methods for IApplicativeFunction
        [DllImport(wrapperPath)]
        public static extern IntPtr get_name(IntPtr pIAppFct);

        [DllImport(wrapperPath)]
        public static extern UInt16 get_APF_identifier(IntPtr pIAppFct);

        [DllImport(wrapperPath)]
        public static extern int get_APF_number_of_parameters(IntPtr pIAppFct);

        [DllImport(wrapperPath)]
        public static extern bool get_APF_parameter_address_by_index(IntPtr pIAppFct, ref UInt16 out_parameter_address, int index);

        [DllImport(wrapperPath)]
        public static extern bool know_APF_a_parameter(IntPtr pIAppFct, UInt16 parameter_address);


        [DllImport(wrapperPath)]
        public static extern Byte get_DB_evolution_index(IntPtr pIDicoBlock);

        /// <summary>
        /// A block reports at most 255 parameters through its Byte count, while
        /// get_first_parameter_logical_address gives a full UInt16 address.
        /// </summary>
        [DllImport(wrapperPath)]
        public static extern Byte get_DB_number_of_parameters(IntPtr pIDicoBlock);

        [DllImport(wrapperPath)]
        public static extern UInt16 get_first_parameter_logical_address(IntPtr pIDicoBlock);

        #endregion // IPam methods declaration

    }
}
