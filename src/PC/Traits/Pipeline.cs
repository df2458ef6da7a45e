/*
 * Keeps an ordered filter list for type T. Register appends a filter and returns the pipeline for
 * chaining, and subclasses define how Process applies the filters to an input and an ID.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    [JsonIgnoreSerialization]
    public abstract class Pipeline<T>
    {
        [SerializeField] protected readonly List<ITraitFilter<T>> Filters = new();

        public Pipeline<T> Register(ITraitFilter<T> filter)
        {
            Filters.Add(filter);
            return this;
        }

        public abstract T Process(T input, string id);
    }
}
