/*
 * A prerequisite check: command text, a runner returning process output, a failure test on that
 * output, and a fallback.
 */
using Peldera.CommandLineExecution.Abstractions;
using System;

namespace Peldera.SourceResolver
{
    public interface IPreRequisite
    {
        string Command { get; }
        Func<string, ProcessOutput> ExecuteCommand { get; }
        Func<ProcessOutput, bool> FailCondition { get; }
        IFallback Fallback { get; }
    }
}
