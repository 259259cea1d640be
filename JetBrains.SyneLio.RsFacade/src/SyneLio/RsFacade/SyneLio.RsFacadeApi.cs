/*
 * Declares the two facades published through RsFacadeHolder: IRsFacade finds navigation points,
 * runs tests and adds them to a named session, and ISyneLioFacade logs messages.
 */
namespace JetBrains.SyneLio.RsFacade
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using JetBrains.Annotations;

    public interface IRsFacade
    {
        IEnumerable<IRsNavigationPoint> GetNavigationPoints(String testName);

        void RunTests(IEnumerable<String> testNames);

        void AppendTestsToSession(IEnumerable<String> testNames, String sessionName);
    }

    public interface ISyneLioFacade
    {
        void LogMessage(String message);
    }
}
