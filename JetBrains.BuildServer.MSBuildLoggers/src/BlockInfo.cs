/*
 * Immutable pairing of a non-null block name with its MessageBlockType, both fixed at construction
 * and exposed as read-only fields.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    internal class BlockInfo
    {
        [NotNull] public readonly string Name;
        public readonly MessageBlockType Type;

        public BlockInfo([NotNull] string name, MessageBlockType type)
        {
            Name = name;
            Type = type;
        }
    }
}
