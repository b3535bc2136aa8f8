/*
 * Writes a fatal message and its exception to standard error through one static method.
 */
using System;

namespace LogHelper
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 把错误信息和异常写到标准错误
        /// </summary>
        public static void Fatal(string message, Exception ex)
        {
            // String concatenation uses the exception's ToString, so its type, message and stack
            // trace follow; a null exception adds nothing after the space.
            Console.Error.WriteLine(message + " " + ex);
        }
    }
}
