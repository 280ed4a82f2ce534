using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The contract checks' reflection helpers: what a class of the contract reads, whether two of them hold the same,
/// and the purse and drafted plan with every property filled.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>A type compared by its value alone: a number, a switch, an enum, a text.</summary>
    private static bool IsLeaf(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
        || type == typeof(DateTime) || type == typeof(Guid);

    /// <summary>The public instance properties a reader of <paramref name="type"/> sees (no indexers).</summary>
    private static IEnumerable<PropertyInfo> Readable(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetMethod!.IsPublic && p.GetIndexParameters().Length == 0);

    /// <summary>The first place the two hold different values, as a path; null when every property, list item and
    /// nested object matches.</summary>
    private static string? Differs(object? a, object? b, string path)
    {
        if (a == null || b == null)
        {
            return a == null && b == null ? null : path;
        }

        var type = a.GetType();
        if (type != b.GetType())
        {
            return path;
        }

        // A leaf or a struct (a lattice, a cell run) carries its own equality.
        if (IsLeaf(type) || type.IsValueType)
        {
            return a.Equals(b) ? null : path;
        }

        if (a is IList la && b is IList lb)
        {
            if (la.Count != lb.Count)
            {
                return $"{path}.Count";
            }

            for (var i = 0; i < la.Count; i++)
            {
                var hit = Differs(la[i], lb[i], $"{path}[{i}]");
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        foreach (var property in Readable(type))
        {
            var hit = Differs(property.GetValue(a), property.GetValue(b), $"{path}.{property.Name}");
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>The first settable property left at its default (a zero, a false, an empty text or list, a null),
    /// as a path; nested objects are walked. Null when every one is filled.</summary>
    private static string? Unfilled(object? value, string path)
    {
        if (value == null)
        {
            return path;
        }

        foreach (var property in Readable(value.GetType()).Where(p => p.CanWrite && p.SetMethod!.IsPublic))
        {
            var got = property.GetValue(value);
            var at = $"{path}.{property.Name}";
            var kind = property.PropertyType;
            if (got == null || got is string { Length: 0 } || got is IList { Count: 0 })
            {
                return at;
            }

            if (IsLeaf(got.GetType()) || kind.IsValueType)
            {
                if (got.GetType().IsValueType && got.Equals(Activator.CreateInstance(got.GetType())))
                {
                    return at;
                }

                continue;
            }

            if (got is IList)
            {
                continue;
            }

            var hit = Unfilled(got, at);
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>A purse with every property filled: deeds, stone and two assets.</summary>
    private static HomesteadOwed OwedFixture() => new()
    {
        Deeds = 3,
        Stone = 400,
        Assets = new List<string> { "lamp_post", "bench_carpenter" },
    };

    /// <summary>A drafted plan with every property filled.</summary>
    private static SavedPlan SavedPlanFixture() => new()
    {
        Id = "hp_0123456789abcdef",
        Name = "MY BARN",
        Owner = 9,
        Packed = "H4sIAAAAAAAA",
    };
}
