/*
 * Holds the description of one drive parameter as plain mutable state. That state covers its
 * mnemonic, four classification enums, an integer range with default and current values, a unit, a
 * decimal count, a sign flag and an optional value-to-label map. Each property is a direct get/set
 * over a private field, except Mnemo, whose setter also fills PS3Mnemo with a trimmed copy.
 * Nothing checks the values: MinValue may exceed MaxValue and CurrentValue is not clamped to the
 * range, so callers own those rules.
 */
using System;
using System.Collections.Generic;

namespace Ps3Interpreter
{
    public class Parameter
    {

        /// <summary>
        /// Members carry explicit numbers, so reordering them does not change the integer each one
        /// stands for.
        /// </summary>
        public enum enumType { UNKNOWN_TYPE = 0, NUMERICAL_TYPE = 1, LIST_TYPE = 2, MIXED_TYPE = 3, REGISTER_TYPE = 4, MULTIPLE_LIST_TYPE = 5 };
        public enum enumSafetyType { UNKNOWN_SAFETY_TYPE = 0, MONITORING_SAFETY_TYPE = 1, SETTING_SAFETY_TYPE = 2, CONFIG_SAFETY_TYPE = 3, COMMAND_SAFETY_TYPE = 4, IDENT_SAFETY_TYPE = 5 };
        public enum enumStorageType { RAM_STORAGE_TYPE = 0, EEPCUSTOMER_STORAGE_TYPE = 1, EEPPOWER_STORAGE_TYPE = 2, EEPCTRL_STORAGE_TYPE = 3} ;
        public enum enumValueType { SHORT_VALUE_TYPE = 0, UNSIGNED_SHORT_VALUE_TYPE = 1 };

        /// <summary>
        /// An unset enum field reads as its zero member, so a new Parameter reports UNKNOWN_TYPE,
        /// UNKNOWN_SAFETY_TYPE, RAM_STORAGE_TYPE and SHORT_VALUE_TYPE until set.
        /// </summary>
        private enumType m_eType;
        private enumSafetyType m_eSafetyType;
        private enumStorageType m_eStorageType;
        private enumValueType m_eValueType;

        /// <summary>
        /// Keeps the value exactly as given but also routes it through PS3Mnemo, so after setting "
        /// ABC " Mnemo returns " ABC " while PS3Mnemo returns "ABC".
        /// </summary>
        public string Mnemo
        {
            set
            {
                m_sMnemo = value;
                // A null value throws NullReferenceException from Trim inside the PS3Mnemo setter.
                this.PS3Mnemo = value;
            }
            get
            {
                return m_sMnemo;
            }
        }

        /// <summary>
        /// Can also be set on its own, after which it no longer tracks Mnemo; both start as empty
        /// strings.
        /// </summary>
        public string PS3Mnemo
        {
            set
            {
                m_sPS3Mnemo = value.Trim();
            }
            get
            {
                return m_sPS3Mnemo;
            }
        }

        public enumType Type
        {
            set
            {
                m_eType = value;
            }
            get
            {
                return m_eType;
            }
        }

        public enumSafetyType SafetyType
        {
            set
            {
                m_eSafetyType = value;
            }
            get
            {
                return m_eSafetyType;
            }
        }

        public enumStorageType StorageType
        {
            set
            {
                m_eStorageType = value;
            }
            get
            {
                return m_eStorageType;
            }
        }

        public enumValueType ValueType
        {
            set
            {
                m_eValueType = value;
            }
            get
            {
                return m_eValueType;
            }
        }

        public int MaxValue
        {
            set
            {
                m_iMaxValue = value;
            }
            get
            {
                return m_iMaxValue;
            }
        }

        public int MinValue
        {
            set
            {
                m_iMinValue = value;
            }
            get
            {
                return m_iMinValue;
            }
        }

        public int DefaultValue
        {
            set
            {
                m_iDefaultValue = value;
            }
            get
            {
                return m_iDefaultValue;
            }
        }

        public int CurrentValue
        {
            set
            {
                m_iCurrentValue = value;
            }
            get
            {
                return m_iCurrentValue;
            }
        }

        public string UnitName
        {
            set
            {
                m_sUnitName = value;
            }
            get
            {
                return m_sUnitName;
            }
        }

        /// <summary>
        /// Held as uint, so a negative decimal count cannot be stored; zero is the default.
        /// </summary>
        public uint NbDecimal
        {
            set
            {
                m_uiNbDecimal = value;
            }
            get
            {
                return m_uiNbDecimal;
            }
        }

        public bool IsSigned
        {
            set
            {
                m_bIsSigned = value;
            }
            get
            {
                return m_bIsSigned;
            }
        }

        /// <summary>
        /// Returns the same dictionary reference it was given, so changes made through either
        /// reference show in both; it is null until set.
        /// </summary>
        public Dictionary<int,string> PossibleValues
        {
            set
            {
                m_dicoPossibleValues = value;
            }
            get
            {
                return m_dicoPossibleValues;
            }
        }

        /// <summary>
        /// Unlike the other string fields, this name starts as null rather than an empty string.
        /// </summary>
        public string PossibleValuesDicoName
        {
            set
            {
                m_sPossibleValuesDicoName = value;
            }
            get
            {
                return m_sPossibleValuesDicoName;
            }
        }

        private int m_iMaxValue;
        private int m_iMinValue;
        private int m_iDefaultValue;
        private int m_iCurrentValue;
        private string m_sMnemo = "";
        private string m_sPS3Mnemo = "";        
        private string m_sUnitName = "";
        private uint m_uiNbDecimal;
        private bool m_bIsSigned;
        private Dictionary<int, string> m_dicoPossibleValues;
        private string m_sPossibleValuesDicoName;
    }
}
