/*
 * Generic base for a configuration element collection whose elements are of type T, created
 * through T's parameterless constructor. The base ConfigurationElementCollection stores the
 * elements, and the members here forward to its BaseGet, BaseAdd and BaseRemove calls, casting
 * results back to T. Derived classes inherit the collection type, element creation and key lookup
 * set below.
 */
using System;
using System.Configuration;

namespace ObteZo.Framework.Utility
{
    /// <summary>
    /// Extends ConfigurationElementCollection to wrap the template for common usages.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class GenericConfigurationElementCollection<T> : ConfigurationElementCollection where T : ConfigurationElement, new()
    {
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                // A new, empty property collection is built on every read, so the collection
                // declares no attributes of its own.
                return new ConfigurationPropertyCollection();
            }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override string ElementName
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Indexol for the ConfigurationElementXXX including add and remove.
        /// </summary>
        /// <param name="xiIndex"></param>
        /// <returns></returns>
        public T this[int xiIndex]
        {
            get { return (T)BaseGet(xiIndex); }
            set
            {
                // Setting an occupied index removes the old element first and then inserts at the
                // same position, so replacing index 2 keeps its place instead of shifting the
                // rest.
                if (BaseGet(xiIndex) != null)
                {
                    BaseRemoveAt(xiIndex);
                }
                BaseAdd(xiIndex, value);
            }
        }

        /// <summary>
        /// Indexol for the ConfigurationElementXXX.
        /// </summary>
        /// <param name="xiId"></param>
        /// <returns></returns>
        public new T this[string xiId]
        {
            get
            {
                return (T)BaseGet(xiId);
            }
        }

        /// <summary>
        /// Generic
        /// </summary>
        /// <returns></returns>
        protected override ConfigurationElement CreateNewElement()
        {
            // The new() constraint on T lets the base create elements while reading configuration
            // without knowing the concrete type.
            return new T();
        }

        /// <summary>
        /// Generic
        /// </summary>
        /// <param name="xiElement"></param>
        /// <returns></returns>
        protected override Object GetElementKey(ConfigurationElement xiElement)
        {
            return null;
        }

        public void Add(T xiItem)
        {
            BaseAdd(xiItem);
        }

        public void Remove(T xiItem)
        {
            BaseRemove(xiItem);
        }


        public void RemoveAt(int xiIndex)
        {
            BaseRemoveAt(xiIndex);
        }
    }
}
