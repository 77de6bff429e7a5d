/*
 * Parses a 12-character OID string from the PROPERTIES sheet into six two-character fields, each
 * with leading zeros removed, and builds a dotted E/C form used as the output id.
 */
using System;
using System.Data.OleDb;

namespace Excel2TLVAPI
{
    public class OID
    {
        public enum ACCESS_LEVEL
        {
            READ_ONLY,
            READ_WRITE
        }

        public string Function { get; }
        private string E1, E2, E3, E4, E5;
        public string OID_Formated { get; }
        public string OID_Original { get; }

        /// <summary>
        /// Anything other than exactly 12 characters throws; the characters are not checked to be
        /// digits. Each pair loses its leading zeros, so "00" becomes empty.
        /// </summary>
        public OID(string s)
        {
            OID_Original = s;
            if (string.IsNullOrEmpty(s))
                throw new Exception("OID field is null or empty");
            if (s.Length != 12)
                throw new Exception("OID field NOT 12 numbers");

            Function = s.Substring(0, 2);
            if (Function.StartsWith("0"))
                Function = Function.TrimStart('0');
            E1 = s.Substring(2, 2);
            if (E1.StartsWith("0"))
                E1 = E1.TrimStart('0');
            E2 = s.Substring(4, 2);
            if (E2.StartsWith("0"))
                E2 = E2.TrimStart('0');
            E3 = s.Substring(6, 2);
            if (E3.StartsWith("0"))
                E3 = E3.TrimStart('0');
            E4 = s.Substring(8, 2);
            if (E4.StartsWith("0"))
                E4 = E4.TrimStart('0');
            E5 = s.Substring(10, 2);
            if (E5.StartsWith("0"))
                E5 = E5.TrimStart('0');
            // Function is left out of this form: "010203040506" gives "E2.E3.E4.E5.C6".
            OID_Formated = string.Format("E{0}.E{1}.E{2}.E{3}.C{4}", E1, E2, E3, E4, E5);
        }

        /// <summary>
        /// Puts one '0' before each field, so it returns the input unchanged only when every pair
        /// is a zero followed by a non-zero character, as in 010203040506.
        /// </summary>
        public override string ToString()
        {
            return string.Format("0{0}0{1}0{2}0{3}0{4}0{5}", Function, E1, E2, E3, E4, E5);
        }

    }
}
