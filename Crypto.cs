/*
 * Turns a list of user ids into one Base64 string of their comma-joined UTF-8 text, and splits
 * such a string back into ids; the single-id methods wrap the list methods.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Elmefen.Steward.Windows
{
    class Crypto
    {
        public static String EncryptUserId(String value)
        {
            return EncryptUsersId(new List<String> { value });
        }
        public static String EncryptUsersId(List<String> value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Join(",", value.ToArray())));
        }
        public static String DecryptUserId(String s)
        {
            List<String> ids = DecryptUsersId(s);
            if (ids.Count == 0) return String.Empty;
            return ids[0];
        }
        public static List<String> DecryptUsersId(String s)
        {
            List<String> ids = new List<String>();
            // Ids must not contain commas, because decoding splits on each one; input that is not
            // valid Base64 throws FormatException.
            foreach(var id in Encoding.UTF8.GetString(Convert.FromBase64String(s)).Split(','))
            {
                // Empty pieces are dropped, so an empty string decodes to no ids and DecryptUserId
                // then returns String.Empty.
                if (id.Length == 0) continue;
                ids.Add(id);
            }
            return ids;
        }
    }
}
