/*
 * Stores, for each key, the source object seen first and the database object converted from it, so
 * a key is converted only once and later lookups return that same database object. AddData and
 * AddDatas take no lock themselves, so callers hold the public Lock around them. GetDataForDb
 * takes the same lock again, which C# allows for the thread that already holds it.
 */
using Pellara.Office365;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvroZa.Utils
{
    public abstract class CacheBase<T, TInDb, TKey>
    {
        Func<T, TKey> GetKeyByData;
        Dictionary<TKey, T> keyToData = new Dictionary<TKey, T>();
        Dictionary<TKey, TInDb> keyToDataForDb = new Dictionary<TKey, TInDb>();
        IDataConvertToDb DataConvertToDb = new DataConvertToDb();
        public LockObject Lock = new LockObject();
        protected CacheBase(Func<T, TKey> getKeyByData)
        {
            this.GetKeyByData = getKeyByData;
        }
        /// <summary>
        /// The return value holds only the input items whose keys were new. allDatasForDb gets one
        /// database object per input item, in input order. Example: with A cached and input [A, B],
        /// the result is [B], newDatasForDb is [B'] and allDatasForDb is [A', B'].
        /// </summary>
        public virtual IEnumerable<T> AddDatas(IEnumerable<T> datas, out IEnumerable<TInDb> newDatasForDb, out IEnumerable<TInDb> allDatasForDb)
        {
            var datasCount = datas.Count();
            var allDatasForDbList = new List<TInDb>(datasCount);
            var newDatasForDbList = new List<TInDb>(datasCount);
            allDatasForDb = allDatasForDbList;
            newDatasForDb = newDatasForDbList;
            List<T> allNewItems = new List<T>(datasCount);
            datas.Enum_ForEach((item) =>
            {
                TKey key = GetKeyByData(item);
                keyToData.Dic_DoThings<TKey, T>(key, (findValueItem) =>
                {
                    allDatasForDbList.Add(keyToDataForDb[key]);
                }, (notFindKey) =>
                {
                    var itemInDB = (TInDb)(DataConvertToDb.Convert(item));
                    keyToData.Add(key, item);
                    keyToDataForDb.Add(key, itemInDB);
                    allDatasForDbList.Add(itemInDB);
                    allNewItems.Add(item);
                    newDatasForDbList.Add(itemInDB);
                }, null);
            });
            return allNewItems;
        }
        /// <summary>
        /// Returns true only when the key was new and the object was converted and stored; a known
        /// key changes nothing and returns false.
        /// </summary>
        public virtual bool AddData(T data)
        {
            TKey key = GetKeyByData(data);
            bool isNeedToAddDic = false;
            keyToData.Dic_DoThings(key, (findValueItem) =>
            {
                isNeedToAddDic = false;
            }, (notFindKey) =>
            {
                isNeedToAddDic = true;
                var dataInDb = (TInDb)(DataConvertToDb.Convert(data));
                keyToData.Add(key, data);
                keyToDataForDb.Add(key, dataInDb);
            }, null);
            return isNeedToAddDic;
        }
        public virtual TInDb GetDataForDb(T data)
        {
            var key = GetKeyByData(data);
            TInDb dataForDb = default(TInDb);
            lock (Lock)
            {
                // An unknown key throws NotSupportedException instead of returning default, so the
                // object must have been added first.
                if (keyToDataForDb.TryGetValue(key, out dataForDb))
                {
                    return dataForDb;
                }
                else
                {
                    throw new NotSupportedException("Not support , please add the key value first.");
                }
            }

        }
        public virtual IEnumerable<TInDb> GetDatasForDb(IEnumerable<T> datas)
        {
            throw new NotImplementedException();
        }

    }
}
