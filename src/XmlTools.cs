/*
 * Helpers for reading and editing profile XML. A profile document's root holds a sources element
 * as its first child and a data tree as its second. Each source gives a GUID as its text and has
 * "key" and "ver" attributes. Within the data tree, list elements may name merge keys, item
 * elements hold info elements, and info elements hold value elements whose "src" attribute lists
 * the keys of their sources. GetMergeKeyValues collects an item's name, id and merge-key values.
 * RemoveSources drops chosen sources, strips their keys from every value, and prunes elements left
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    internal static class XmlTools
    {
        public static string[] GetMergeKeyValues(XmlNode xmlNode, bool forceValues)
        {
            return GetMergeKeyValues(xmlNode, null, forceValues);
        }
        /// <summary>
        /// Returns the node name, its id and, for item nodes, the single value of each listed
        /// merge-key info, in that order. For example, item id "x" with keys {"name"} and an info
        /// "name" holding "Bob" yields {"item","x","Bob"}. Nodes without an id give null.
        /// </summary>
        public static string[] GetMergeKeyValues(XmlNode xmlNode, string[] arrMergeKeys, bool forceValues)
        {
            // check if  node is root node
            if (!HasAttribute(xmlNode, "id"))
                return null;

            List<string> listMergeKeys = new List<string>(2);
            listMergeKeys.Add(xmlNode.LocalName);
            listMergeKeys.Add(xmlNode.Attributes["id"].Value);

            if (xmlNode.LocalName == "item")
            {
                if (null != arrMergeKeys)
                {
                    for (int i = 0; i < arrMergeKeys.Length; ++i)
                    {
                        string[] strValue = GetValueFromItemNode(xmlNode, arrMergeKeys[i]);
                        // An absent or empty merge-key info is skipped, so the array can be
                        // shorter than two plus the number of keys.
                        if (null == strValue)
                            continue;
                        if (strValue.Length > 1)
                            throw new PpException("Merge Key cannot have multiple value elements");
                        // get first value
                        listMergeKeys.AddRange(strValue);
                    }
                }
            }
            return listMergeKeys.ToArray();
        }


        /// <summary>
        /// Looks at direct children only and returns the values of the first child whose id
        /// matches. That child must be an info element, or GetValueFromInfoNode throws.
        /// </summary>
        public static string[] GetValueFromItemNode(XmlNode itemNode, string infoId)
        {
            // check if this is an item node
            if (itemNode.LocalName != "item")
                throw new ArgumentException("Node not an ITEM node");

            if (false == itemNode.HasChildNodes)
                return null;

            foreach (XmlNode node in itemNode.ChildNodes)
            {
                if (!HasAttribute(node, "id"))
                    continue;

                if (infoId == node.Attributes["id"].Value)
                    return GetValueFromInfoNode(node);
            }
            return null;
        }
        public static string[] GetValueFromInfoNode(XmlNode infoNode)
        {
            // check if this is an info node
            if (infoNode.LocalName != "info")
                throw new ArgumentException("Node not an INFO node");

            if (infoNode.HasChildNodes == false)
                return null;

            List<string> ret = new List<string>(infoNode.ChildNodes.Count);
            foreach (XmlNode node in infoNode.ChildNodes)
            {
                if (node.LocalName == "value")
                {
                    // A value element counts only when it has exactly one child node, whose Value
                    // is taken. Empty value elements, and those with several children, are
                    // skipped.
                    if (node.ChildNodes.Count == 1)
                    {
                        ret.Add(node.FirstChild.Value);
                    }
                }
            }
            // Returns null rather than an empty array, which GetMergeKeyValues relies on to skip
            // the info.
            return ret.Count > 0 ? ret.ToArray() : null;
        }

        public static string[] ExtractMergeKeys(XmlNode listNode)
        {
            if (false == HasAttribute(listNode, "mergekeys"))
                return null;

            XmlAttribute mergekeysAttribute = (listNode.Attributes["mergekeys"]);
            // Split treats each character of the separator string as a separator on its own.
            string[] arrStr = mergekeysAttribute.Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
            arrStr = Tools.TrimAndRemoveEmptyElements(arrStr);
            return arrStr.Length > 0 ? arrStr : null;
        }
        /// <summary>
        /// Returns the parent, so a caller walking the tree can carry on from there. A document
        /// element is removed from its document and null is returned, as it is for null input.
        /// </summary>
        public static XmlNode RemoveNode(XmlNode xmlNode)
        {
            XmlNode newCurrentNode = null;
            if (xmlNode == null)
                return newCurrentNode;

            if (xmlNode.ParentNode.NodeType != XmlNodeType.Document)
            {
                newCurrentNode = xmlNode.ParentNode;
                newCurrentNode.RemoveChild(xmlNode);
            }
            else
            {
                newCurrentNode = null;
                xmlNode.OwnerDocument.RemoveChild(xmlNode);
            }
            return newCurrentNode;
        }

        public static bool HasAttribute(XmlNode xmlNode, string attr)
        {
            return xmlNode.Attributes.GetNamedItem(attr) != null;
        }

        public static string[] SplitValues(string rawString, string seperator)
        {
            // Like ExtractMergeKeys, this splits on each character of the separator, then trims
            // the parts and drops empty ones.
            return Tools.TrimAndRemoveEmptyElements(rawString.Split(seperator.ToCharArray()));
        }

        public static bool IsMergeKey(XmlNode infoNode)
        {
            if ("info" != infoNode.Name)
                throw new ArgumentException("Node must be an Info Element");
            if (!HasAttribute(infoNode, "id"))
                throw new ArgumentException("id tag missing in Profile Element");

            string strId = infoNode.Attributes["id"].Value;
            // Starts at the info node itself and climbs ancestors until it reaches a node named
            // list. Reaching the document without one throws.
            XmlNode listNode = infoNode;

            // find list node
            while (listNode.ParentNode != null)
            {
                if (listNode.Name == "list")
                    break;
                listNode = listNode.ParentNode;
            }
            if (listNode.Name != "list")
                throw new PpException("Parent List not found for Info Element");

            string[] mergekeys = ExtractMergeKeys(listNode);
            // A list without mergekeys makes every info in it a merge key. Otherwise only infos
            // whose id is named count.
            if (null == mergekeys)
                return true;
            if (0 == mergekeys.Length)
                return true;
            return (-1 != Array.IndexOf<string>(mergekeys, strId));
        }

        public static DirtyMemoryProfile CreateDirtyMemoryProfile(MemoryProfile profileInfo)
        {
            ProfileSource[] profileSources = RetrieveProfileSources(profileInfo.Xml);
            return new DirtyMemoryProfile(
                profileInfo.AccountName,
                profileInfo.Xml,
                profileSources);
        }

        public static ProfileSource[] RetrieveProfileSources(XmlDocument xmlDoc)
        {
            try
            {
                // Each source child's "ver" is parsed as a UInt64 and its first child's text as
                // the GUID. Any failure, such as a missing attribute or a malformed GUID, is
                // rethrown as an ArgumentException carrying the original exception text.
                XmlNode sourcesNode = xmlDoc.DocumentElement.FirstChild;
                ProfileSource[] sources = new ProfileSource[sourcesNode.ChildNodes.Count];
                string key, version;
                for (int i = 0; i < sourcesNode.ChildNodes.Count; ++i)
                {
                    version = sourcesNode.ChildNodes[i].Attributes["ver"].Value;
                    key = sourcesNode.ChildNodes[i].FirstChild.Value;
                    sources[i] = new ProfileSource(new Guid(key), UInt64.Parse(version));
                }
                return sources;
            }
            catch (Exception e)
            {
                throw new ArgumentException("Sources could not be retrieved from Xml Profile. Exception: " + e.ToString());
            }
        }

        public static ProfileSource[] RemoveSources(ref XmlDocument xmlProfile, ProfileSource[] remove)
        {
            // Only the GUIDs matter for matching, so the versions of the given sources are
            // ignored.
            Guid[] removeGuids = new Guid[remove.Length];
            for (int i = 0; i < removeGuids.Length; ++i)
                removeGuids[i] = remove[i].Guid;
            return RemoveSources(ref xmlProfile, removeGuids);
        }
        /// <summary>
        /// Removes the sources whose GUIDs are listed, then strips their keys from every value "src"
        /// attribute. Returns the remaining sources in reverse document order, because they are
        /// taken from a stack.
        /// </summary>
        public static ProfileSource[] RemoveSources(ref XmlDocument xmlDoc, Guid[] remove)
        {
            XmlNode sourceNode = xmlDoc.DocumentElement.FirstChild;
            Stack<ProfileSource> putBack = new Stack<ProfileSource>(sourceNode.ChildNodes.Count);
            Stack<string> removeKeys = new Stack<string>(remove.Length);
            Guid tmpGuid = Guid.Empty;
            string tmpVersion;
            // remove the sources and their appearances in item-nodes
            for (int i = 0; i < sourceNode.ChildNodes.Count; ++i)
            {
                string strValue = sourceNode.ChildNodes[i].FirstChild.Value;
                // Values refer to sources by this key, not by GUID, so the keys of removed sources
                // are collected to strip them from the data tree.
                string key = sourceNode.ChildNodes[i].Attributes["key"].Value;
                tmpGuid = new Guid(strValue);
                if (-1 != Array.IndexOf<Guid>(remove, tmpGuid))
                {
                    // ChildNodes is live, so a removal shifts the next source into index i. The
                    // decrement makes the loop examine it rather than skip it.
                    RemoveNode(sourceNode.ChildNodes[i--]);
                    removeKeys.Push(key);
                }
                else
                {
                    tmpVersion = sourceNode.ChildNodes[i].Attributes["ver"].Value;
                    putBack.Push(new ProfileSource(tmpGuid, UInt64.Parse(tmpVersion)));
                }
            }

            if (sourceNode.ChildNodes.Count == 0)
            {
                // remove all
                string uri = xmlDoc.DocumentElement.ChildNodes[1].Attributes["id"].Value;
                xmlDoc.DocumentElement.ChildNodes[1].RemoveAll();
                ((XmlElement)xmlDoc.DocumentElement.ChildNodes[1]).SetAttribute("id", uri);
                return new ProfileSource[0];
            }

            RemoveSourcesRecursiveHelper(xmlDoc.DocumentElement.ChildNodes[1], removeKeys.ToArray());

            // return the sources that are left
            return putBack.ToArray();
        }

        /// <summary>
        /// Removes all Source-Attribute values defined in <paramref name="removeKeys"/>
        /// </summary>
        /// <param name="pNode"></param>
        /// <param name="removeKeys"></param>
        /// <returns>True if node has been removed, False if node has modified or is unchanged.</returns>
        private static bool RemoveSourcesRecursiveHelper(XmlNode pNode, string[] removeKeys)
        {
            // if this node is not a value element, search its children
            if (pNode.LocalName != "value")
            {
                for (int i = 0; i < pNode.ChildNodes.Count; ++i)
                {
                    // A removed child shifts later siblings down, so i steps back to visit the one
                    // now at i.
                    if (RemoveSourcesRecursiveHelper(pNode.ChildNodes[i], removeKeys))
                        --i;
                }
                // Any non-value node left with no children is removed as well, so emptied
                // containers vanish on the way back up, and the caller's loop adjusts its index.
                if (pNode.ChildNodes.Count == 0)
                {
                    XmlTools.RemoveNode(pNode);
                    return true;
                }
                return false;
            }

            // remove guids
            XmlAttribute attSources = pNode.Attributes["src"];
            string[] arrStrSources = XmlTools.SplitValues(
                attSources.Value,
                PpProtocolCodec.SeperatorForList);

            // Takes removeKeys out of this value's source keys. For example, a src listing k1 and
            // k2 with k1 removed is rewritten to list only k2, while removing both deletes the
            // value element.
            arrStrSources = Tools.BuildRelativeComplement<string>(arrStrSources, removeKeys);

            if (arrStrSources.Length == 0)
            {
                RemoveNode(pNode);
                return true;
            }
            else
            {
                attSources.Value = string.Join(
                    PpProtocolCodec.SeperatorForList,
                    arrStrSources);
            }
            return false;
        }
    }
}
