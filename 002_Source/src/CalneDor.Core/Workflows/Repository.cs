/*
 * Holds data objects by identifier so the tasks of one workflow run, which all receive the same
 * repository, can pass results to each other; the objects are disposed when the run ends.
 */
using System;
using System.Collections.Generic;

namespace CalneDor.Core.Workflows
{
    public sealed class Repository : IDisposable
    {
        private readonly Dictionary<String, DataObject> dataObjectMap = new Dictionary<String, DataObject>();

        public T GetObject<T>(String id) where T : DataObject
        {
            Checks.CheckTrue(Factory.IsValidId(id));
            // Throws KeyNotFoundException for an unknown id and InvalidCastException when the
            // stored object is not a T.
            return (T)dataObjectMap[id];
        }

        public void SetObject(DataObject dataObject)
        {
            Checks.CheckNotNull(dataObject);

            // Storing an object whose id is already present replaces the old one without disposing
            // it.
            if (dataObjectMap.ContainsKey(dataObject.Id))
            {
                dataObjectMap[dataObject.Id] = dataObject;
            }
            else
            {
                dataObjectMap.Add(dataObject.Id, dataObject);
            }
        }

        public Boolean TryGetObject<T>(String id, out T dataObject) where T : DataObject
        {
            Checks.CheckTrue(Factory.IsValidId(id));
            DataObject obj;
            Boolean result = dataObjectMap.TryGetValue(id, out obj);
            // A missing id leaves obj null, and null casts to null; a present object of another
            // type still throws.
            dataObject = (T)obj;
            return result;
        }

        #region IDisposable Members

        public void Dispose()
        {
            foreach (DataObject dataObject in dataObjectMap.Values)
            {
                IDisposable disposable = dataObject as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            dataObjectMap.Clear();
        }

        #endregion IDisposable Members
    }
}
