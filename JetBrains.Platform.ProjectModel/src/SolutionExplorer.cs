/*
 * Registers an ISolutionExplorer for all program configurations in which both operations throw
 * NotSupportedException. Callers therefore get an exception rather than a false result.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Components;


namespace JetBrains.ProjectModel
{
    [SolutionComponent(ProgramConfigurations.ALL)]
    internal class SolutionExplorer : ISolutionExplorer
    {
        public bool ShowInSolutionExplorer(IProjectItem projectItem, bool activate)
        {
            throw new NotSupportedException("Solution Explorer is not supported in this configuration");
        }

        public bool CollapseInSolutionExplorer(IEnumerable<CollapseRequest> collapseRequests)
        {
            throw new NotSupportedException("Solution Explorer is not supported in this configuration");
        }
    }
}
