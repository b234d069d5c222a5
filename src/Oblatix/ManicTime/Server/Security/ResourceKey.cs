/*
 * Identifies a resource by type and string id, with value equality and a "type;id" text form that
 * Parse turns back into a key.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Security
{
    public class ResourceKey
    {
        public static readonly ResourceKey Server = new ResourceKey(ResourceType.Server, "");

        public ResourceType Type { get; private set; }
        public string Id { get; private set; }

        public ResourceKey(ResourceType type, string id)
        {
            Type = type;
            Id = id;
        }

        public override int GetHashCode()
        {
            // Type times 397, XORed with the id hash; a null id adds 0, so equal keys hash alike.
            return ((int)Type * 397) ^ (Id != null ? Id.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ResourceKey);
        }

        public string Format()
        {
            // The type is written as its integer, so Server becomes that number and a trailing
            // ';'.
            return string.Format("{0};{1}", (int)Type, Id);
        }

        public static ResourceKey Parse(string value)
        {
            if (value == null)
            {
                return null;
            }
            var typeAndId = value.SplitFirst(";");
            // int.Parse throws when the text before the separator is not a number.
            return new ResourceKey((ResourceType)int.Parse(typeAndId.Item1), typeAndId.Item2);
        }

        #region Equality members

        protected bool Equals(ResourceKey other)
        {
            // Two null ids count as equal; ids compare case-sensitively.
            return other != null && Type == other.Type && string.Equals(Id, other.Id);
        }

        #endregion
    }
}
