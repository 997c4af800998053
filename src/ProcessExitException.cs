using System;
using System.IO;

namespace UlaaUpdateAssistant
{
    // Thrown by Utils.RunExecutable when a program exits with a non-zero code.
    class ProcessExitException : Exception
    {
        public int ExitCode { get; }

        public ProcessExitException(string program, int exitCode, string? meaning = null)
            : base($"'{Path.GetFileName(program)}' exited with code {exitCode}" + (meaning != null ? $" ({meaning})" : string.Empty))
        {
            ExitCode = exitCode;
        }
    }
}
