/*
 * A Json.NET contract resolver that stops chosen properties from being written, keyed by type and
 * JSON property name. Ignore records the names, and CreateProperty checks each property against
 * its declaring type and that type's direct base type. Json.NET caches contracts per resolver, so
 * names should be registered before the resolver first serializes a type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PelviVan.Lib
{
    public class IgnorableSerializerContractResolver : DefaultContractResolver
    {
        protected readonly Dictionary<Type, HashSet<string>> Ignores;

        public IgnorableSerializerContractResolver()
        {
            Ignores = new Dictionary<Type, HashSet<string>>();
        }

        /// <summary>
        /// Names go into a per-type set, so repeated calls add to it and duplicates collapse;
        /// matching is case-sensitive.
        /// </summary>
        public void Ignore(Type type, params string[] propertyName)
        {
            // record the properties to ignore
            if (!Ignores.ContainsKey(type))
            {
                Ignores[type] = new HashSet<string>();
            }

            foreach (var prop in propertyName)
            {
                Ignores[type].Add(prop);
            }
        }

        public bool IsIgnored(Type type, string propertyName)
        {
            if (!Ignores.ContainsKey(type))
            {
                return false;
            }

            // check if the property is ignored for serialization
            return Ignores.ContainsKey(type) && Ignores[type].Contains(propertyName);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // Only the declaring type and its immediate base are checked, so an ignore registered
            // on a grandparent type has no effect.
            if (IsIgnored(property.DeclaringType, property.PropertyName) || IsIgnored(property.DeclaringType.BaseType, property.PropertyName))
            {
                // The property stays in the contract and is still read during deserialization;
                // only writing is skipped.
                property.ShouldSerialize = instance => false;
            }

            return property;
        }
    }
}
