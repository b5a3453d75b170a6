using System;
using System.Collections.Generic;
using System.IO;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Array and type helpers used throughout the service.
    /// </summary>
    public static class Tools
    {
        #region Arrays
        /// <summary>
        /// Compares two arrays element by element with Equals. With ignoreOrder, each element of a
        /// must match a different element of b. Null equals null only.
        /// </summary>
        public static bool IsEqual<T>(T[] a, T[] b, bool ignoreOrder)
        {
            if (a == null || b == null)
                return a == null && b == null;
            if (a.Length != b.Length)
                return false;

            if (ignoreOrder)
            {
                List<T> rest = new List<T>(b);
                foreach (T element in a)
                {
                    if (!rest.Remove(element))
                        return false;
                }
                return true;
            }

            for (int i = 0; i < a.Length; ++i)
            {
                if (!object.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Trims every element and drops those that are empty afterwards.
        /// </summary>
        public static string[] TrimAndRemoveEmptyElements(string[] elements)
        {
            List<string> result = new List<string>(elements.Length);
            foreach (string element in elements)
            {
                string trimmed = element.Trim();
                if (trimmed.Length > 0)
                    result.Add(trimmed);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The elements of a that are not in b (a \ b), in the order of a.
        /// </summary>
        public static T[] BuildRelativeComplement<T>(T[] a, T[] b)
        {
            List<T> result = new List<T>(a.Length);
            foreach (T element in a)
            {
                if (-1 == Array.IndexOf<T>(b, element))
                    result.Add(element);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The elements of a, then those of b, each only once.
        /// </summary>
        public static T[] Union<T>(T[] a, T[] b)
        {
            List<T> result = new List<T>(a.Length + b.Length);
            foreach (T element in a)
            {
                if (!result.Contains(element))
                    result.Add(element);
            }
            foreach (T element in b)
            {
                if (!result.Contains(element))
                    result.Add(element);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The elements of a that are also in b, each only once, in the order of a.
        /// </summary>
        public static string[] Intersection(string[] a, string[] b)
        {
            List<string> result = new List<string>(a.Length);
            foreach (string element in a)
            {
                if (-1 != Array.IndexOf<string>(b, element) && !result.Contains(element))
                    result.Add(element);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The elements of a followed by those of b. Duplicates are kept.
        /// </summary>
        public static string[] Combine(string[] a, string[] b)
        {
            string[] result = new string[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        public static bool Contains(P2UserAccount[] accounts, string accountName)
        {
            foreach (P2UserAccount account in accounts)
            {
                if (account.AccountName == accountName)
                    return true;
            }
            return false;
        }
        #endregion Arrays

        #region Types and Files
        /// <summary>
        /// True when the type of obj implements every interface named, given by simple name.
        /// </summary>
        public static bool SupportsInterface(object obj, params string[] interfaceNames)
        {
            Type type = obj.GetType();
            foreach (string name in interfaceNames)
            {
                if (type.GetInterface(name) == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The file name without its extension, for example "jdoe1234" for "jdoe1234.xml".
        /// </summary>
        public static string RemoveFileExtension(FileInfo fileInfo)
        {
            return Path.GetFileNameWithoutExtension(fileInfo.Name);
        }
        #endregion Types and Files
    }
}
