/*
 * Turns an exception and the exceptions reachable from it into an indented, human-readable text
 * report. GetExceptionInfos walks the sequence from `AsEnumerable()` and lazily builds one
 * ExpandoObject per exception with its type, message, Data dictionary, custom properties and a
 * list of stack-frame records. Format reverses that sequence and writes, for each record, a header
 * line plus the sections selected by a bit-flag mask, each wrapped in brackets inside an optional
 * brace block. Indentation comes from Indent in steps of three spaces.
 */
namespace SqlPulse.ExceptionBeautifier
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal static class ExceptionStringFormatter
    {
        /// <summary>
        /// Flags are combined with bitwise OR into the `parts` mask; ShowFullFilename changes only
        /// the file shown in the Error Location section.
        /// </summary>
        public const int IncludeData = 1 << 0;
        public const int IncludeProperties = 1 << 1;
        public const int IncludeErrorLocation = 1 << 2;
        public const int IncludeStackTrace = 1 << 3;

        public const int ShowFullFilename = 1 << 4;

        /// <summary>
        /// ShowFullFilename is not part of IncludeAll, so full paths need `IncludeAll |
        /// ShowFullFilename`.
        /// </summary>
        public const int IncludeAll = IncludeData | IncludeProperties | IncludeErrorLocation | IncludeStackTrace;

        /// <summary>
        /// True only when every bit of `flag` is present, e.g. value 5 (Data plus ErrorLocation)
        /// with flag 4 gives true, with flag 2 gives false.
        /// </summary>
        private static bool IsSet(int value, int flag)
        {
            return (value & flag) == flag;
        }

        private const string RaquoSpacer = " » ";
        private const int IndentWidth = 3;

        public static string Format<TException>(TException exception, int parts = IncludeAll)
            where TException : Exception
        {
            var result = new StringBuilder();

            var infos = GetExceptionInfos(exception);

            // Reverse buffers the whole lazy sequence before the first line is written, so output
            // runs opposite to the order AsEnumerable yields exceptions.
            foreach (dynamic info in infos.Reverse())
            {
                result.Append(info.ExceptionType.Name).Append(RaquoSpacer).AppendLine(info.ExceptionMessage ?? "(no message)");

                // Any nonzero mask opens a brace, so a mask of only ShowFullFilename (16) prints
                // an empty "{" and "}" pair with no sections.
                if (parts != 0)
                {
                    result.AppendLine("{");
                }

                if (IsSet(parts, IncludeData))
                {
                    result.Append(Indent(1)).AppendLine("Data:");
                    result.Append(Indent(1)).AppendLine("[");
                    // Keys and values are written with their string form between quotes, without
                    // escaping embedded quotes or newlines.
                    foreach (DictionaryEntry pair in (IDictionary)info.Data)
                    {
                        result.Append(Indent(2))
                            .Append(pair.Key).Append(": \"")
                            .Append(pair.Value).AppendLine("\"");
                    }
                    result.Append(Indent(1)).AppendLine("]");
                }

                if (IsSet(parts, IncludeProperties))
                {
                    result.Append(Indent(1)).AppendLine("ExtraInfo:");
                    result.Append(Indent(1)).AppendLine("[");
                    foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)info.CustomProperties)
                    {
                        result.Append(Indent(2))
                            .Append(pair.Key).Append(": \"")
                            .Append(pair.Value).AppendLine("\"");
                    }
                    result.Append(Indent(1)).AppendLine("]");
                }

                if (IsSet(parts, IncludeErrorLocation))
                {
                    result.Append(Indent(1)).AppendLine("Error Location:");
                    result.Append(Indent(1)).AppendLine("[");
                    // Only the first frame is reported as the error location; when the frame list
                    // is empty the section is just its brackets.
                    dynamic firstTrace = ((IEnumerable<dynamic>)info.StackTrace).FirstOrDefault();
                    if (firstTrace != null)
                    {
                        string fileName = IsSet(parts, ShowFullFilename) ? firstTrace.FullFileName ?? "(no file)" : firstTrace.FileName ?? "(no file)";
                        // Indent(4) puts twelve spaces before the » marker, so the file line sits
                        // under the signature.
                        result.Append(Indent(2))
                            .AppendLine(firstTrace.CallerSignature)
                            .Append(Indent(4)).Append(RaquoSpacer)
                            .Append(fileName).Append(":")
                            .AppendLine(firstTrace.LineNumber.ToString());
                    }
                    result.Append(Indent(1)).AppendLine("]");
                }

                if (IsSet(parts, IncludeStackTrace))
                {
                    result.Append(Indent(1)).AppendLine("StackTrace:");
                    result.Append(Indent(1)).AppendLine("[");
                    // This section always prints the short file name, whatever ShowFullFilename
                    // says.
                    foreach (dynamic trace in (IEnumerable)info.StackTrace)
                    {
                        result.Append(Indent(2))
                            .AppendLine(trace.CallerSignature)
                            .Append(Indent(4)).Append(RaquoSpacer)
                            .Append(trace.FileName ?? "(no file)").Append(":")
                            .AppendLine(trace.LineNumber.ToString());
                    }
                    result.Append(Indent(1)).AppendLine("]");
                }

                if (parts != 0)
                {
                    result.AppendLine("}");
                }
            }

            return result.ToString();
        }

        internal static IEnumerable<dynamic> GetExceptionInfos<TException>(TException exception)
            where TException : Exception
        {
            // Runs lazily through yield, so each record is built only when the caller enumerates
            // it.
            foreach (Exception innerException in exception.AsEnumerable())
            {
                dynamic info = new ExpandoObject();
                info.ExceptionType = innerException.GetType();
                info.ExceptionMessage = innerException.Message;
                info.Data = innerException.Data;
                var infoCustomProperties = new ExpandoObject();
                foreach (var pair in innerException.GetCustomProperties())
                {
                    ((IDictionary<string, object>)infoCustomProperties)[pair.Key] = pair.Value;
                }
                info.CustomProperties = infoCustomProperties;
                // File info is requested so frames carry file names and line numbers; without
                // symbol information these come back null and 0 and print as "(no file)" and 0.
                StackFrame[] frames = new StackTrace(innerException, fNeedFileInfo: true).GetFrames();
                info.StackTrace = frames?.Select(sf =>
                {
                    dynamic locus = new ExpandoObject();
                    locus.CallerSignature = MethodSignatureFormatter.Format(sf.GetMethod());
                    locus.FullFileName = sf.GetFileName();
                    locus.FileName = sf.GetFileName() != null ? Path.GetFileName(sf.GetFileName()) : null;
                    locus.LineNumber = sf.GetFileLineNumber();
                    return locus;
                })?.ToList() ?? new List<object>();
                yield return info;
            }
        }

        private static string Indent(int depth)
        {
            // Depth 2 yields six spaces; depth 0 yields an empty string.
            return string.Empty.PadLeft(IndentWidth * depth);
        }
    }
}
