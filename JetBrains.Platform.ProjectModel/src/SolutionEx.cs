/*
 * Extension methods that resolve components from the container of a solution or project instance,
 * and that open project model transactions. Solution accessors ask SolutionInstance for the
 * container, while project accessors first reject a null project and then ask ProjectInstance. The
 * CreateTransactionCookie overloads resolve IProjectModelTransactionFactory through GetComponent
 * and fill in defaults for omitted arguments.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public static class SolutionEx
  {
    [NotNull]
    public static Lifetime GetLifetime(this ISolution solution)
    {
      return SolutionInstance.GetLifetime(solution);
    }

    [NotNull]
    public static T GetComponent<T>(this ISolution solution) where T : class
    {
      // The solution argument is passed on without any null check, unlike the project overloads
      // below.
      return SolutionInstance.GetContainer(solution).GetComponent<T>();
    }

    [NotNull]
    public static IEnumerable<T> GetComponents<T>(this ISolution solution) where T : class
    {
      return SolutionInstance.GetContainer(solution).GetComponents<T>();
    }

    [CanBeNull]
    public static T TryGetComponent<T>(this ISolution solution) where T : class
    {
      return SolutionInstance.GetContainer(solution).TryGetComponent<T>();
    }

    public static bool HasComponent<T>(this ISolution solution) where T : class
    {
      return SolutionInstance.GetContainer(solution).HasComponent<T>();
    }

    public static T GetComponent<T>([NotNull] this IProject project) where T : class
    {
      if (project == null) throw new ArgumentNullException("project");
      var container = ProjectInstance.GetContainer(project);
      return container.GetComponent<T>();
    }

    [NotNull]
    public static IEnumerable<T> GetComponents<T>(this IProject project) where T : class
    {
      if (project == null) throw new ArgumentNullException("project");
      var container = ProjectInstance.GetContainer(project);
      return container.GetComponents<T>();
    }

    public static T TryGetComponent<T>([NotNull] this IProject project) where T : class
    {
      if (project == null) throw new ArgumentNullException("project");
      var container = ProjectInstance.GetContainer(project);
      // Only this project overload allows for a missing container and returns null instead of
      // calling through it. GetComponent and GetComponents call the container directly.
      return container == null ? null : container.TryGetComponent<T>();
    }

    public static void SaveSettings(this IProject project)
    {
    }

    public static void SaveSettings(this ISolution solution)
    {
    }

    public static IProjectModelTransactionCookie CreateTransactionCookie(this ISolution solution, DefaultAction defaultAction, 
      string commandName, IProgressIndicator pi, bool optimizeChangesOnCommit, IUndoRedoHandler handler = null)
    {
      var sm = solution.GetComponent<IProjectModelTransactionFactory>();
      // The factory takes the handler before optimizeChangesOnCommit and pi, which is not the
      // order this method's parameters use.
      return sm.CreateTransactionCookie(defaultAction, commandName, handler, optimizeChangesOnCommit, pi);
    }

    public static IProjectModelTransactionCookie CreateTransactionCookie(this ISolution solution, DefaultAction defaultAction, string commandName)
    {
      var sm = solution.GetComponent<IProjectModelTransactionFactory>();
      // Defaults are no undo/redo handler, change optimization on commit turned on, and
      // NullProgressIndicator.Instance as the progress indicator.
      return sm.CreateTransactionCookie(defaultAction, commandName, null, true, NullProgressIndicator.Instance);
    }

    public static IProjectModelTransactionCookie CreateTransactionCookie(this ISolution solution, DefaultAction defaultAction,
                                                                         string commandName, IProgressIndicator pi)
    {
      var sm = solution.GetComponent<IProjectModelTransactionFactory>();
      // The cast gives the null literal the handler's type. Apart from using the caller's progress
      // indicator, the defaults match the two-argument overload.
      return sm.CreateTransactionCookie(defaultAction, commandName, (IUndoRedoHandler)null, true, pi);
    }
  }
}
