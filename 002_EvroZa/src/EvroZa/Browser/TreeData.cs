/*
 * Pairs a tree node's TypeAndPID with the ordered list of ancestor entries above it and turns them
 * into string keys through TypeAndPID.Serialize. The self key serializes the ancestors followed by
 * the node, and the parent key serializes the ancestors alone. Each key is built on first request
 * and kept in a private field, so later changes to Data or ParentPath do not alter a key already
 * produced. The string-based constructors store the given parent string directly as the parent
 * key.
 */
using EvroZa.Util;
using System;
using System.Collections.Generic;

namespace EvroZa.Browser
{
    public class TreeData
    {
        private string _str = null;
        private string _parentStr = null;
        public TreeData()
        {
            this.ParentPath = new List<TypeAndPID>();
        }
        public TreeData(TypeAndPID data, List<TypeAndPID> parents, SelectType selectType)
        {
            this.Data = data;
            this.ParentPath = parents;
            this.SelectType = selectType;
        }
        /// <summary>
        /// Builds the node from serialized text; SelectType keeps its default value, and the parent
        /// string becomes the cached parent key without being serialized again.
        /// </summary>
        public TreeData(string typeAndPid, string parentsTypeAndPidPath)
        {
            this._parentStr = parentsTypeAndPidPath;
            this.ParentPath = TypeAndPID.Deserialize(this._parentStr);
            this.Data = TypeAndPID.Deserialize_One(typeAndPid);
        }
        public TreeData(TypeAndPID data, string parentSiteUrl, SelectType selectType)
        {
            this.Data = data;
            this._parentStr = parentSiteUrl;
            this.ParentPath = TypeAndPID.Deserialize(this._parentStr);
            this.SelectType = selectType;
        }

        public TypeAndPID Data { get; set; }
        public SelectType SelectType { get; set; }
        public List<TypeAndPID> ParentPath { get; set; }

        public EvroZa.Model.IClientObject DataInDb { get; set; }

        /// <summary>
        /// Returns a new list, so callers can change it without touching ParentPath; with two
        /// ancestors and isContainSelf true the result has three entries, the node last.
        /// </summary>
        public List<TypeAndPID> GetParentPath(bool isContainSelf)
        {
            var result = new List<TypeAndPID>(isContainSelf ? ParentPath.Count + 1 : ParentPath.Count);
            result.AddRange(this.ParentPath);
            if (isContainSelf)
            {
                result.Add(this.Data);
            }
            return result;
        }
        public override string ToString()
        {
            if (string.IsNullOrEmpty(this._str))
            {
                var fullPath = new List<TypeAndPID>();
                if (this.ParentPath != null)
                {
                    fullPath.AddRange(this.ParentPath);
                }
                fullPath.Add(this.Data);
                this._str = TypeAndPID.Serialize(fullPath);
            }

            return this._str;
        }
        public static string GetParentKey(TreeData data)
        {
            if (string.IsNullOrEmpty(data._parentStr))
            {
                data._parentStr = TypeAndPID.Serialize(data.ParentPath);
            }

            return data._parentStr;
        }
        public static string GetSelfKey(TreeData data)
        {
            return data.ToString();
        }
    }
}
