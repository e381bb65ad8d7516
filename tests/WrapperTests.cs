/*
 * Each test gets its own temporary file holding Description and an instance created and loaded in
 * the constructor, then destroyed, with the file deleted, in Dispose. xUnit builds a new class
 * instance per test, so writes made in one test never reach another. The tests cover loading,
 * attribute queries, checked and unchecked writes, dictionary navigation, and uploading and
 * downloading a parameter file. Take and Read are shared helpers: Take frees each returned string
 * buffer after copying it, and Read makes a failed read fail the test.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Ps3Interpreter.Tests
{
    /// <summary>
    /// Runs Wrapper against the PS3Wrapper stand-in, on a description file written for each test.
    /// </summary>
    public class WrapperTests : IDisposable
    {
        /// <summary>
        /// The numbers the tests expect come from these lines: ACC gives 9001, range 1..999,
        /// default 30, one decimal, unit s and UNIT_S, 28 and -1, and mask 3; CTRL lists 0=STD and
        /// 2=PERF; SPN is signed with range -300..300; dico, block, family and function give the
        /// dictionary values.
        /// </summary>
        public const string Description =
            "# test drive\n" +
            "dico 3 1 2\n" +
            "param ACC 9001 1 2 1 1 999 30 1 0 s UNIT_S 28 -1 0x0003\n" +
            "param CTRL 3212 2 3 1 0 2 0 0 0 - NONE 0 0 0 0=STD 2=PERF\n" +
            "param SPN 3202 1 1 0 -300 300 0 0 1 rpm UNIT_RPM 0 0 0\n" +
            "block 4 3200 2\n" +
            "family 7 3212 3202\n" +
            "function 10 RAMPS 9001\n";

        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor then overwrites with
        /// Description.
        /// </summary>
        private readonly string m_sPath = Path.GetTempFileName();
        private readonly IntPtr m_pPam;

        public WrapperTests()
        {
            File.WriteAllText(m_sPath, Description);
            m_pPam = Wrapper.pam_create_instance(m_sPath);
            // Asserting the load here means every test starts from a loaded description.
            Assert.True(Wrapper.load_device_description(m_pPam));
        }

        public void Dispose()
        {
            Wrapper.pam_destroy_instance(m_pPam);
            File.Delete(m_sPath);
        }

        /// <summary>
        /// Reads a string buffer of the stand-in and gives it back to ReleaseStringMemory.
        /// </summary>
        private string Take(IntPtr buffer)
        {
            string text = Marshal.PtrToStringUTF8(buffer);
            Wrapper.ReleaseStringMemory(m_pPam, buffer);
            return text;
        }

        private UInt16 Read(string mnemo)
        {
            UInt16 value = 0;
            // Asserting success keeps a failed read from passing silently as 0.
            Assert.True(Wrapper.read_value(m_pPam, ref value, mnemo));
            return value;
        }

        [Fact]
        public void InstanceLoadsOnlyAReadableWellFormedDescription()
        {
            // An empty path gives no instance, but a missing file still gives one; the failure
            // only shows when loading.
            Assert.Equal(IntPtr.Zero, Wrapper.pam_create_instance(""));

            IntPtr missing = Wrapper.pam_create_instance(m_sPath + ".missing");
            Assert.NotEqual(IntPtr.Zero, missing);
            Assert.False(Wrapper.load_device_description(missing));
            // Destroying a valid instance returns 0 even when its load failed.
            Assert.Equal(0u, Wrapper.pam_destroy_instance(missing));

            // One malformed line makes the whole load fail, not just that parameter.
            File.WriteAllText(m_sPath, Description + "param BAD 1 x\n");
            IntPtr malformed = Wrapper.pam_create_instance(m_sPath);
            Assert.False(Wrapper.load_device_description(malformed));
            Wrapper.pam_destroy_instance(malformed);
        }

        [Fact]
        public void DescribeAnswersFromTheDescription()
        {
            Int32 type = 0, safety = 0, storage = 0, count = 0;
            UInt16 address = 0, minimum = 0, maximum = 0, value = 0, unitIndex = 0;
            Int16 multiplier = 0;
            bool flag = true;
            IntPtr buffer = IntPtr.Zero;

            Assert.True(Wrapper.get_address(m_pPam, ref address, "ACC"));
            Assert.Equal(9001, address);
            Assert.True(Wrapper.get_types(m_pPam, ref type, ref safety, ref storage, "ACC"));
            Assert.Equal((Parameter.enumType.NUMERICAL_TYPE, Parameter.enumSafetyType.SETTING_SAFETY_TYPE, Parameter.enumStorageType.EEPCUSTOMER_STORAGE_TYPE),
                ((Parameter.enumType)type, (Parameter.enumSafetyType)safety, (Parameter.enumStorageType)storage));
            Assert.True(Wrapper.get_range(m_pPam, ref minimum, ref maximum, "ACC"));
            Assert.Equal((1, 999), (minimum, maximum));
            Assert.True(Wrapper.get_producer_default_values(m_pPam, ref count, ref value, "ACC"));
            Assert.Equal((1, 30), (count, value));
            Assert.True(Wrapper.get_number_of_decimals(m_pPam, ref count, "ACC"));
            Assert.Equal(1, count);
            Assert.True(Wrapper.is_signed(m_pPam, ref flag, "ACC"));
            Assert.False(flag);
            Assert.True(Wrapper.get_unit_drivecom(m_pPam, ref unitIndex, ref multiplier, "ACC"));
            Assert.Equal((28, -1), (unitIndex, multiplier));
            Wrapper.get_unit_mnemonic(m_pPam, "ACC", ref buffer);
            Assert.Equal("s", Take(buffer));
            Assert.Equal("UNIT_S", Take(Wrapper.get_unit_id(m_pPam, "ACC")));
            Assert.True(Wrapper.get_eeprom_gp_zone_mask_value(m_pPam, ref value, "ACC"));
            Assert.Equal(3, value);

            Assert.True(Wrapper.get_possible_list_values(m_pPam, ref count, ref buffer, "CTRL"));
            // The list buffer holds count Int16 values, which Marshal.Copy reads out.
            short[] values = new short[count];
            Marshal.Copy(buffer, values, 0, count);
            Assert.Equal(new short[] { 0, 2 }, values);
            Assert.True(Wrapper.get_number_of_list_mnemonics(m_pPam, ref count, "CTRL"));
            Assert.Equal(2, count);
            Wrapper.get_one_list_mnemonic(m_pPam, 1, "CTRL", ref buffer);
            Assert.Equal("PERF", Take(buffer));
            // Index 2 is one past the two entries, so the buffer comes back as IntPtr.Zero instead
            // of an error.
            Wrapper.get_one_list_mnemonic(m_pPam, 2, "CTRL", ref buffer);
            Assert.Equal(IntPtr.Zero, buffer);
            // Index 1 gives both the mnemonic "PERF" and its value 2.
            Assert.Equal("PERF", Take(Wrapper.get_one_mixed_specific_value(m_pPam, ref value, 1, "CTRL")));
            Assert.Equal(2, value);

            Assert.Equal("ACC;CTRL;SPN", Take(Wrapper.get_all_parameters_mnemos(m_pPam)));

            // For an unknown mnemonic, get_address fails, while is_known_by_a_device succeeds and
            // reports false through its flag.
            Assert.False(Wrapper.get_address(m_pPam, ref address, "NONE"));
            Assert.True(Wrapper.is_known_by_a_device(m_pPam, ref flag, "ACC"));
            Assert.True(flag);
            Assert.True(Wrapper.is_known_by_a_device(m_pPam, ref flag, "NONE"));
            Assert.False(flag);
        }

        [Fact]
        public void WriteChecksTheRangeWhileConsistencyIsEnabled()
        {
            Assert.True(Wrapper.write_value(m_pPam, 50, "ACC"));
            Assert.Equal(50, Read("ACC"));
            // After a single write, only ACC is listed as modified.
            Assert.Equal("ACC", Take(Wrapper.get_parameters_modified_during_the_last_writing_of_parameter_value(m_pPam)));

            // 1000 is above the maximum of 999, so the write is refused and ACC keeps 50.
            Assert.False(Wrapper.write_value(m_pPam, 1000, "ACC"));
            Assert.Equal(50, Read("ACC"));
            // The first flush returns true after the refusal and the second returns false, so
            // flushing clears what the refusal left.
            Assert.True(Wrapper.flush_errors(m_pPam));
            Assert.False(Wrapper.flush_errors(m_pPam));

            Assert.True(Wrapper.disable_consistency(m_pPam));
            // With consistency disabled, the out-of-range 1000 is stored; re-enabling it brings
            // back the check, so 1001 is refused.
            Assert.True(Wrapper.write_value(m_pPam, 1000, "ACC"));
            Assert.Equal(1000, Read("ACC"));
            Assert.True(Wrapper.enable_consistency(m_pPam));
            Assert.False(Wrapper.write_value(m_pPam, 1001, "ACC"));

            Wrapper.set_NCV_VCAL(m_pPam, 1, 2, 3, 4, 5, 6, 7, 8, 9, "");
            // After this call SPN reads 3, the third argument.
            Assert.Equal(3, Read("SPN"));

            Assert.True(Wrapper.back_to_factory_settings(m_pPam));
            // Factory settings bring ACC back from 1000 to its default 30.
            Assert.Equal(30, Read("ACC"));
        }

        [Fact]
        public void WriteRefusesAnUnlistedValueAndComparesSignedValuesAsSigned()
        {
            // CTRL accepts only its listed values 0 and 2, so 1 is refused even though it lies
            // between them.
            Assert.False(Wrapper.write_value(m_pPam, 1, "CTRL"));
            Assert.True(Wrapper.write_value(m_pPam, 2, "CTRL"));
            // -300 is passed as its bit pattern 65236 and accepted because SPN is compared as
            // signed; 301 is above the maximum of 300.
            Assert.True(Wrapper.write_value(m_pPam, unchecked((UInt16)(-300)), "SPN"));
            Assert.False(Wrapper.write_value(m_pPam, 301, "SPN"));
            Assert.False(Wrapper.write_value(m_pPam, 1, "NONE"));
        }

        [Fact]
        public void DictionaryNavigatesBlocksFamiliesAndFunctions()
        {
            // The version and evolution indexes come from the "dico 3 1 2" line.
            IntPtr dico = Wrapper.get_dictionary(m_pPam);
            Assert.Equal((3, 1, 2), (Wrapper.get_version(dico), Wrapper.get_evolution_index(dico), Wrapper.get_PAM_evolution_index(dico)));

            Assert.Equal(1, Wrapper.get_number_of_blocks(dico));
            IntPtr block = Wrapper.get_a_block(dico, 0);
            Assert.Equal((4, 3200, 2), (Wrapper.get_DB_evolution_index(block), Wrapper.get_first_parameter_logical_address(block), Wrapper.get_DB_number_of_parameters(block)));
            // An index equal to the block count gives IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, Wrapper.get_a_block(dico, 1));
            Assert.True(Wrapper.release_block(dico, block));

            UInt16 address = 0;
            Assert.Equal(1, Wrapper.get_number_of_families(dico));
            IntPtr family = Wrapper.get_family(dico, 0);
            Assert.Equal((7, 2), (Wrapper.get_FAM_identifier(family), Wrapper.get_FAM_number_of_parameters(family)));
            Assert.True(Wrapper.get_FAM_parameter_address_by_index(family, ref address, 1));
            Assert.Equal(3202, address);
            Assert.False(Wrapper.get_FAM_parameter_address_by_index(family, ref address, 2));
            Assert.True(Wrapper.know_FAM_a_parameter(family, 3212));
            Assert.False(Wrapper.know_FAM_a_parameter(family, 9001));
            // release_block refuses a family handle, so a family has to be released with
            // release_family.
            Assert.False(Wrapper.release_block(dico, family));
            Assert.True(Wrapper.release_family(dico, family));

            Assert.Equal(1, Wrapper.get_number_of_applicative_functions(dico));
            IntPtr function = Wrapper.get_DIC_applicative_function(dico, 0);
            Assert.Equal((10, 1), (Wrapper.get_APF_identifier(function), Wrapper.get_APF_number_of_parameters(function)));
            Assert.Equal("RAMPS", Take(Wrapper.get_name(function)));
            Assert.True(Wrapper.get_APF_parameter_address_by_index(function, ref address, 0));
            Assert.Equal(9001, address);
            Assert.True(Wrapper.know_APF_a_parameter(function, 9001));
            Assert.Equal(IntPtr.Zero, Wrapper.get_DIC_applicative_function(dico, 1));
            Assert.True(Wrapper.release_DIC_applicative_function(dico, function));
            // The function handle is released both through the dictionary and through the
            // instance, and both calls succeed.
            Assert.True(Wrapper.release_PM_applicative_function(m_pPam, function));
            Assert.True(Wrapper.release_dictionary(m_pPam, dico));
        }

        [Fact]
        public void DownloadOfAnUploadedFileBringsTheValuesBack()
        {
            bool flag = false;
            Assert.True(Wrapper.set_file_identifiers(m_pPam, 1, 2, 3, 4));
            // The first upload sets the flag and the second clears it.
            Assert.True(Wrapper.upload_file(m_pPam, ref flag));
            Assert.True(flag);
            Assert.Equal(16, Wrapper.get_file_size(m_pPam));
            byte[] file = new byte[8];
            Marshal.Copy(Wrapper.get_file_buffer(m_pPam), file, 0, 8);
            // The first four bytes are the identifiers given to set_file_identifiers, and the
            // seventh holds ACC's value 30 at upload time.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0x29, 0x23, 30, 0 }, file);
            Assert.True(Wrapper.upload_file(m_pPam, ref flag));
            Assert.False(flag);

            Assert.True(Wrapper.write_value(m_pPam, 50, "ACC"));
            Assert.True(Wrapper.download_file(m_pPam, ref flag));
            Assert.True(flag);
            // Downloading the uploaded file restores ACC from 50 to the 30 it held at upload.
            Assert.Equal(30, Read("ACC"));

            Assert.True(Wrapper.set_file_identifiers(m_pPam, 9, 2, 3, 4));
            // After the first identifier is changed to 9, the download fails and the flag stays
            // false.
            Assert.False(Wrapper.download_file(m_pPam, ref flag));
            Assert.False(flag);
        }
    }
}
