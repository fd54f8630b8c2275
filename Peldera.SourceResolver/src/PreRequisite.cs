/*
 * Holds one prerequisite check: the command, the function that runs it, the test that decides
 * failure from its output, and an optional fallback. GradlePreRequisiteChecker reads all four.
 */
using Peldera.CommandLineExecution.Abstractions;
using System;

namespace Peldera.SourceResolver
{
    public sealed class PreRequisite : IPreRequisite
    {
        public string Command { get; }

        public Func<string, ProcessOutput> ExecuteCommand { get; }

        public Func<ProcessOutput, bool> FailCondition { get; }

        /// <summary>
        /// Null when there is no recovery step; the checker skips it then.
        /// </summary>
        public IFallback Fallback { get; }

        public PreRequisite(
            string command, 
            Func<string, ProcessOutput> executeCommand,
            Func<ProcessOutput, bool> failCondition,
            IFallback fallback)
        {
            Command = command;
            ExecuteCommand = executeCommand;
            FailCondition = failCondition;
            Fallback = fallback;
        }
    }
}
