/*
 * Extension methods that turn loosely typed values, such as row fields that may be null or DBNull,
 * into strings, numbers or dates. The converters return a fixed fallback (empty string, 0 or null)
 * for null, DBNull and unparseable input instead of throwing. IsNullOrEmpty builds on ToStringEx,
 * ToInt and ToDecimal and decides emptiness by the value's runtime type.
 */
using System;

namespace NorvoRo.Common
{
    public static class Extensions
    {
        /// <summary>
        /// 转换成字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToStringEx(this object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return string.Empty;
            }
            return obj.ToString();
        }

        /// <summary>
        /// 转换成 int 类型，转换失败返回 0
        /// </summary>
        public static int ToInt(this object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return 0;
            }
            // The text form is parsed with int.TryParse, so "42" gives 42, but 3.7, "3.0" or any
            // value beyond int range gives 0.
            if (int.TryParse(obj.ToString(), out int result))
            {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// 转换成 int 类型，转换失败返回 0（兼容 bool 类型）
        /// </summary>
        public static int ToInt32(this object obj)
        {
            if (Convert.IsDBNull(obj) || obj == null)
            {
                return 0;
            }
            else if (obj.ToString() == "")
            {
                return 0;
            }
            else
            {
                try
                {
                    // Booleans are checked before the numeric path, so true gives 1 and false
                    // gives 0.
                    if (obj is bool)
                    {
                        if ((bool)obj)
                        {
                            return 1;
                        }
                        return 0;
                    }

                    // Going through decimal truncates toward zero, so 3.7 gives 3 and -2.9 gives
                    // -2. Strings parse with the current culture, and a value outside int range
                    // throws OverflowException on the cast, which the catch turns into 0.
                    return (int)Convert.ToDecimal(obj);
                }
                catch
                {
                    return 0;
                }
            }

        }

        /// <summary>
        /// 转换成 DateTime? 类型，转换失败返回 null
        /// </summary>
        public static DateTime? ToDateTimeNullable(this object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }
            // The text form is parsed with the current culture's rules, so the accepted formats
            // depend on the server's culture.
            if (DateTime.TryParse(obj.ToString(), out DateTime result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// 判断是否为空
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this object obj)
        {
            if (Convert.IsDBNull(obj) || obj == null)
            {
                return true;
            }
            Type t = obj.GetType();
            if (t == typeof(string))
            {
                // A string counts as empty when it is blank or holds only whitespace.
                return ToStringEx(obj).Trim() == "";
            }
            else if (t == typeof(int) || t == typeof(short) || t == typeof(long))
            {
                // Whole numbers are empty at 0; a long beyond int range also fails ToInt's parse
                // and so counts as empty, as 3000000000L does.
                return ToInt(obj) == 0;
            }
            else if (t == typeof(decimal) || t == typeof(double) || t == typeof(float))
            {
                // Zero in any floating type counts as empty, while 0.5 does not.
                return ToDecimal(obj) == 0m;
            }

            // Any other non-null type, such as DateTime or bool, is never considered empty.
            return false;


        }

        /// <summary>
        /// 转换成decimal数据类型
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static decimal ToDecimal(this object obj)
        {
            if (Convert.IsDBNull(obj) || obj == null)
            {
                return 0;
            }
            else if (obj.ToString() == "")
            {
                return 0;
            }
            else
            {
                try
                {
                    // Strings parse with the current culture; text that is not a number, or a
                    // double too large for decimal, lands in the catch and gives 0.
                    return Convert.ToDecimal(obj);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// 是否为空
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsNullOrWhiteSpace(this string str)
        {
            // Because this is an extension method, it can be called on a null string reference and
            // then returns true.
            return string.IsNullOrWhiteSpace(str);
        }
    }
}
