/*
 * Builds a PreRequisite from a command, the function that runs it, a failure test on its output
 * and a fallback that may be null.
 */
using Peldera.CommandLineExecution.Abstractions;
using System;

namespace Peldera.SourceResolver
{
    public sealed class GradlePreRequisiteCheckerFactory : IGradlePreRequisiteCheckerFactory
    {
        public IPreRequisite Create(
            string command, 
            Func<string, ProcessOutput> executeCommand, 
            Func<ProcessOutput, bool> failCondition, 
            IFallback fallback)
        {
            return new PreRequisite(command, executeCommand, failCondition, fallback);
        }
    }
}
