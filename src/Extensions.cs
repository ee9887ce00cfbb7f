/*
 * Small general helpers: a null-or-empty test for any sequence, a one-line rendering of an
 * exception and its inner exceptions, and a string join that checks for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ServiceUtilities
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            // Any() pulls at most one element, so a lazy sequence is only started, not fully
            // enumerated.
            return collection == null || !collection.Any();
        }

        /// <summary>
        /// Recurses down InnerException, appending each message in brackets from the outermost
        /// inward, and stops at the first null.
        /// </summary>
        private static void renderException(StringBuilder sb, Exception e)
        {
            if (e == null)
            {
                return;
            }
            sb.AppendFormat("[{0}]", e.Message);
            renderException(sb, e.InnerException);
        }

        /// <summary>
        /// For example, an exception "a, b" with inner exception "c" renders as "[a  b][c]",
        /// because each comma becomes a space. If rendering throws, only the outer message is
        /// returned, with the same replacement.
        /// </summary>
        public static string RenderException(this Exception e)
        {
            try
            {
                var sb = new StringBuilder();
                renderException(sb, e);
                return sb.ToString().Replace(',', ' ');
            }
            catch (Exception)
            {
                return e.Message.Replace(',', ' ');
            }
        }

        /// <summary>
        /// Each item is formatted with ToString and null items become empty strings; only a null
        /// source throws.
        /// </summary>
        public static string Join<T>(this IEnumerable<T> source, string seperator)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source was null");
            }
            return string.Join(seperator, source);
        }
    }
}
