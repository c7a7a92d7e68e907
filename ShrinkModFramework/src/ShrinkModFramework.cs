/*
 * Finds the mod classes in the given assemblies by their attribute, refuses any mod whose
 * dependency is missing, too old or part of a cycle, and starts the rest so that each dependency
 * comes before its dependents. ShrinkModLoader.Load drives the whole path: it indexes the found
 * types by identifier, checks every dependency against that index, orders the types by a
 * depth-first walk, creates one instance of each and then calls the four IShrinkMod stages with
 * one shared ShrinkModContext. The attributes only carry the identity and dependency data that the
 * loader reads by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ShrinkModFramework;

/// <summary>
/// Identifies a mod class: identifier, display name and version.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ShrinkModAttribute : Attribute
{
    public ShrinkModAttribute(string id, string name, string version)
    {
        Id = id;
        Name = name;
        Version = version;
    }

    public string Id { get; }
    public string Name { get; }
    public string Version { get; }
}

/// <summary>
/// A mod that must be loaded first, at <see cref="MinVersion"/> or later when one is given.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ShrinkModDependencyAttribute : Attribute
{
    /// <summary>
    /// A null minVersion accepts any loaded version of the dependency.
    /// </summary>
    public ShrinkModDependencyAttribute(string id, string? minVersion = null)
    {
        Id = id;
        MinVersion = minVersion;
    }

    public string Id { get; }
    public string? MinVersion { get; }
}

/// <summary>
/// What the loader hands each stage.
/// </summary>
public sealed class ShrinkModContext
{
}

public interface IShrinkMod
{
    void OnConstruct(ShrinkModContext context);

    void OnRegisterContent(ShrinkModContext context);

    void OnInitialize(ShrinkModContext context);

    void OnReady(ShrinkModContext context);
}

public static class ShrinkModLoader
{
    /// <summary>
    /// Discovers the mods of <paramref name="assemblies"/>, checks their dependencies, creates them in
    /// dependency order and runs each stage for every mod before the next stage.
    /// </summary>
    public static IReadOnlyList<IShrinkMod> Load(params Assembly[] assemblies)
    {
        // Only public, concrete classes that implement IShrinkMod and carry ShrinkModAttribute
        // count as mods, so an abstract base class or an internal class is skipped.
        var types = assemblies
            .SelectMany(assembly => assembly.GetExportedTypes())
            .Where(type => type.IsClass && !type.IsAbstract && typeof(IShrinkMod).IsAssignableFrom(type))
            .Where(type => type.GetCustomAttribute<ShrinkModAttribute>() is not null)
            .ToList();
        // Two mods with the same identifier make ToDictionary throw ArgumentException, not the
        // InvalidOperationException used for dependency errors.
        var discovered = types.ToDictionary(type => Info(type).Id);
        // Every dependency is checked before any ordering begins, which is why Visit can index
        // discovered without a lookup failure.
        foreach (var type in types)
            CheckDependencies(type, discovered);

        var order = new List<Type>();
        var visiting = new HashSet<Type>();
        foreach (var type in types)
            Visit(type, discovered, visiting, order);

        // Activator.CreateInstance needs a public parameterless constructor.
        var mods = order.Select(type => (IShrinkMod)Activator.CreateInstance(type)!).ToList();
        var context = new ShrinkModContext();
        mods.ForEach(mod => mod.OnConstruct(context));
        mods.ForEach(mod => mod.OnRegisterContent(context));
        mods.ForEach(mod => mod.OnInitialize(context));
        mods.ForEach(mod => mod.OnReady(context));
        return mods;
    }

    private static void CheckDependencies(Type type, Dictionary<string, Type> discovered)
    {
        var id = Info(type).Id;
        foreach (var dependency in type.GetCustomAttributes<ShrinkModDependencyAttribute>())
        {
            if (!discovered.TryGetValue(dependency.Id, out var found))
                throw new InvalidOperationException($"Mod '{id}' depends on '{dependency.Id}', which is not loaded.");
            var version = Info(found).Version;
            // Both strings go through System.Version, so each needs at least two parts; loaded
            // "2.1.0" against MinVersion "2.0" passes because 2.1 > 2.0, while "1.5" against "2.0"
            // throws.
            if (dependency.MinVersion is not null && Version.Parse(version) < Version.Parse(dependency.MinVersion))
                throw new InvalidOperationException(
                    $"Mod '{id}' depends on '{dependency.Id}' {dependency.MinVersion} or later, but {version} is loaded.");
        }
    }

    private static void Visit(Type type, Dictionary<string, Type> discovered, HashSet<Type> visiting, List<Type> order)
    {
        // A type already placed is skipped, so a dependency shared by many mods is added once.
        if (order.Contains(type))
            return;
        // Entries are never removed from visiting, but a finished type returns above, so only a
        // type still on the current path gets here twice; for a depends on b depends on a, the
        // walk a, b, a throws and names a.
        if (!visiting.Add(type))
            throw new InvalidOperationException(
                $"Mod '{Info(type).Id}' is part of a dependency cycle.");
        foreach (var dependency in type.GetCustomAttributes<ShrinkModDependencyAttribute>())
            Visit(discovered[dependency.Id], discovered, visiting, order);
        // Added after its dependencies, giving post-order: dependencies first.
        order.Add(type);
    }

    private static ShrinkModAttribute Info(Type type)
    {
        // The null-forgiving operator holds because every type passed here was filtered for this
        // attribute.
        return type.GetCustomAttribute<ShrinkModAttribute>()!;
    }
}
