/*
 * Runs prerequisites in order until one passes. Each one executes its command and tests the
 * output. A failing one applies its fallback before the next one is tried, and a failure of the
 * last one throws.
 */
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class GradlePreRequisiteChecker
    {
        private readonly IPreRequisite[] _preRequisites;

        public GradlePreRequisiteChecker(params IPreRequisite[] preRequisites)
        {
            _preRequisites = preRequisites;
        }

        public void Check()
        {
            for (var i = 0; i < _preRequisites.Length; i++)
            {
                var preRequisite = _preRequisites[i];

                var output = preRequisite.ExecuteCommand(preRequisite.Command);

                // Only the last prerequisite can throw; an empty array runs nothing and passes.
                if (preRequisite.FailCondition(output) && i + 1 == _preRequisites.Length)
                {
                    throw new PrerequisiteException("Could not install the required gradle wrapper version", ResolvingModuleType.Gradle, preRequisite.Command, output.Error, output.Output);
                }

                if (!preRequisite.FailCondition(output))
                {
                    break;
                }

                // Fallback may be null, in which case the next prerequisite runs with no change
                // made.
                preRequisite.Fallback?.Apply();
            }
        }
    }
}
