/*
 * Marks an Autofac module that also lists the step types feeding its branch.
 */
using System;
using System.Collections.Generic;
using Autofac.Core;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public interface IBranchModule : IModule
    {
        IEnumerable<Type> BranchInputStepTypes { get; }
    }
}
