/*
 * Parses an object's text as an Int32, and returns 0 for null, non-numeric or out-of-range input
 * such as "3000000000".
 */
using System;
namespace Barcode.BLL {
    public static class ExtensionMethods {
        public static int ToInt(this object str) {
            try {
                return Int32.Parse(str.ToString());
            }
            catch (Exception) {
                return 0;
            }
        }
    }
}
