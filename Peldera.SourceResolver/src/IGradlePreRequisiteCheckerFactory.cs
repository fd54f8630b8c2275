/*
 * Factory building a prerequisite from a command, a runner for it, a failure test on its output,
 * and a fallback.
 */
using Peldera.CommandLineExecution.Abstractions;
using System;

namespace Peldera.SourceResolver
{
    public interface IGradlePreRequisiteCheckerFactory
    {
        public IPreRequisite Create(string command, Func<string, ProcessOutput> executeCommand, Func<ProcessOutput, bool> failCondition, IFallback fallback);
    }
}
