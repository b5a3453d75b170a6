using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    internal static class ProfileMerger
    {
        private enum PpXmlProcessingMode
        {
            MERGE = 0,
            MERGE_DUPLICATE_KEYS = 1,
            SUBTRACT = 2,
            UPDATE_SOURCES = 3
        }

        #region Public Methods

        public static bool UpdateProfile(IMemoryProfile update, ref IMemoryProfile oldAndResult, ref List<string> errorMsg)
        {
            ProfileSource[] oldSources;

            ProfileSource[] updatedSources;

            if (Tools.SupportsInterface(oldAndResult, "IDirtyProfile"))
            {
                oldSources = ((IDirtyProfileInfo)oldAndResult).Sources;
            }
            else
            {
                oldSources = XmlTools.RetrieveProfileSources(oldAndResult.Xml);
            }

            if (Tools.SupportsInterface(update, "IDirtyProfile"))
            {
                updatedSources = ((IDirtyProfileInfo)update).Sources;
            }
            else
            {
                updatedSources = XmlTools.RetrieveProfileSources(update.Xml);
            }

            Stack<Guid> identicalSources = new Stack<Guid>();
            Stack<Guid> outdatedSources = new Stack<Guid>();


            int oldIndex;
            foreach (ProfileSource updateSource in updatedSources)
            {
                // Array.IndexOf uses ProfileSource equality, which decides whether an update
                // source counts as the same source as an old one.
                if (-1 != (oldIndex = Array.IndexOf(oldSources, updateSource)))
                {
                    // A higher version marks the old data from that source as outdated; an equal
                    // or lower version is treated as already present.
                    if (updateSource.Version > oldSources[oldIndex].Version)
                    {
                        outdatedSources.Push(updateSource.Guid);
                    }
                    else
                    {
                        identicalSources.Push(updateSource.Guid);
                    }
                }
            }

            // When every update source is already present unchanged, nothing needs merging and the
            // old profile stays as it is.
            if (identicalSources.Count == updatedSources.Length)
            {
                return true;
            }


            // When every old source is outdated, the update replaces the old profile completely; a
            // clone is stored so later changes to the update do not reach the result.
            if (outdatedSources.Count == oldSources.Length)
            {
                oldAndResult.Xml = (XmlDocument)update.Xml.Clone();
                return true;
            }

            // Sources already present are removed from the update so their values are not added
            // twice.
            if (identicalSources.Count > 0)
            {
                XmlDocument xmlRoot = update.Xml;
                XmlTools.RemoveSources(ref xmlRoot, identicalSources.ToArray());
                update.Xml = xmlRoot;
            }
            // Outdated sources are removed from the old profile before the merge, so their newer
            // values from the update replace them rather than being added.
            if (outdatedSources.Count > 0)
            {
                XmlDocument xmlRoot = oldAndResult.Xml;
                XmlTools.RemoveSources(ref xmlRoot, outdatedSources.ToArray());
                oldAndResult.Xml = xmlRoot;
            }

            XmlDocument newRoot = oldAndResult.Xml;
            bool returnValue = AddProfiles(update.Xml, ref newRoot, ref errorMsg);
            oldAndResult.Xml = newRoot;

            return returnValue;
        }

        /// <summary>
        /// Merges the two input profiles. Assumes valid Portable Personality profile Xml
        /// documents created by the protocol driver. 
        /// </summary>
        /// <param name="left">The left operand.</param>
        /// <param name="rightAndResult">The right operand. Also stores the resulting xml document.</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        public static bool AddProfiles(XmlDocument left, ref XmlDocument rightAndResult,
            ref List<string> errorMsg)
        {
            return MergeProfiles(left, ref rightAndResult, PpXmlProcessingMode.MERGE, ref errorMsg);
        }

        /// <summary>
        /// Subtracts the two input profiles. Assume valid Portable Personality profile Xml
        /// documents created by the protocol driver. 
        /// </summary>
        /// <param name="left">The left operand.</param>
        /// <param name="rightAndResult">The right operand. Also stores the resulting xml document.</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if subtracted successfully; otherwise False</returns>
        public static bool SubtractProfiles(XmlDocument left, ref XmlDocument rightAndResult,
            ref List<string> errorMsg)
        {
            return MergeProfiles(left, ref rightAndResult,
                PpXmlProcessingMode.SUBTRACT, ref errorMsg);
        }

        public static bool RemoveDuplicateNodes(ref XmlDocument xmlProfile, ref List<string> errorMsg)
        {
            return MergeProfiles(null, ref xmlProfile, PpXmlProcessingMode.MERGE_DUPLICATE_KEYS, ref errorMsg);
        }

        public static bool AddNodes(XmlNode left, ref XmlNode rightAndResult, Dictionary<string, Guid> leftOpSources, ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.MERGE, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
        }

        /// <summary>
        /// Callers that hold only the Guid-to-key map get the reverse key-to-Guid map built here,
        /// which requires the keys to be unique.
        /// </summary>
        public static bool AddNodes(XmlNode left, ref XmlNode rightAndResult, ref Dictionary<Guid, string> dictSources, ref List<string> errorMsg)
        {
            Dictionary<string, Guid> dictSourceGuids = new Dictionary<string, Guid>(dictSources.Count);
            foreach (KeyValuePair<Guid, string> item in dictSources)
            {
                dictSourceGuids.Add(item.Value, item.Key);
            }

            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.MERGE, dictSourceGuids, ref dictSources, ref errorMsg);
        }

        public static bool SubtractNodes(XmlNode left, ref XmlNode rightAndResult, Dictionary<string, Guid> leftOpSources, ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            return MergeNodes(left, ref rightAndResult, PpXmlProcessingMode.SUBTRACT, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
        }

        public static bool RemoveDuplicateNodes(ref XmlNode xmlNode, Dictionary<string, Guid> leftOpSources, ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            return MergeListNodes(null, ref xmlNode, PpXmlProcessingMode.MERGE_DUPLICATE_KEYS, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
        }

        public static bool ValidateAndRepairProfile(ref XmlDocument xmlProfile, ref List<string> errorMsg)
        {
            if (xmlProfile.DocumentElement == null)
            {
                return false;
            }

            if (!xmlProfile.DocumentElement.HasChildNodes)
            {
                return false;
            }

            // A valid profile root has exactly two children: sources first, then the main list.
            if (xmlProfile.DocumentElement.ChildNodes.Count != 2)
            {
                return false;
            }

            if (!xmlProfile.DocumentElement.ChildNodes[0].Name.Equals("sources"))
            {
                return false;
            }

            XmlNode xmlSources = xmlProfile.DocumentElement.ChildNodes[0];
            XmlNode xmlList = xmlProfile.DocumentElement.ChildNodes[1];

            if (!ValidateAndRepairSourcesNode(ref xmlSources, ref errorMsg))
            {
                return false;
            }
            else
            {
                xmlProfile.DocumentElement.ReplaceChild(xmlSources, xmlProfile.DocumentElement.ChildNodes[0]);
            }

            // The sources node is checked first, because the key-to-Guid map built from it is
            // needed to validate the src references in the list.
            Dictionary<string, Guid> dictSources = new Dictionary<string, Guid>(xmlSources.ChildNodes.Count);
            foreach (XmlNode source in xmlSources.ChildNodes)
            {
                dictSources.Add(source.Attributes["key"].Value, new Guid(source.FirstChild.Value));
            }

            if (!ValidateAndRepairListNode(ref xmlList, ref dictSources, ref errorMsg))
            {
                return false;
            }
            else
            {
                xmlProfile.DocumentElement.ReplaceChild(xmlList, xmlProfile.DocumentElement.ChildNodes[1]);
            }

            return true;
        }

        public static bool CreateCleanProfile(XmlDocument dirtyProfileXml, out XmlDocument outCleanProfileXml)
        {
            outCleanProfileXml = new XmlDocument();

            XmlDeclaration xmlDeclaration = outCleanProfileXml.CreateXmlDeclaration("1.0",
                Encoding.UTF8.WebName, null);
            outCleanProfileXml.AppendChild(xmlDeclaration);

            XmlElement xmlRoot = outCleanProfileXml.CreateElement("pp");

            XmlNode dirtyCurNode = xmlRoot;

            // first sort the item and info nodes in the main list:
            foreach (XmlNode outermostDirtyChildNode in dirtyProfileXml.ChildNodes[1].ChildNodes[1].ChildNodes)
            {
                if (!CreateCleanProfileRecursive(outermostDirtyChildNode, ref dirtyCurNode))
                {
                    return false;
                }

                xmlRoot.AppendChild(outCleanProfileXml.ImportNode(dirtyCurNode, true));
            }

            outCleanProfileXml.AppendChild(xmlRoot);
            return true;
        }

        #endregion Public Methods


        #region Private Methods

        /// <summary>
        /// First performs some checks and then calls the MergeListNodes function,
        /// which merges the two input profiles.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand. Also stores the result.</param>
        /// <param name="mode">Merges or subtracts operands, or merges duplicate items/infos nodes 
        /// according to their merge key attribute.</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        private static bool MergeProfiles(XmlDocument leftOp, ref XmlDocument rightOpAndResult, PpXmlProcessingMode mode, ref List<string> errorMsg)
        {
            if (rightOpAndResult.DocumentElement == null)
            {
                return false;
            }

            if (!rightOpAndResult.DocumentElement.HasChildNodes)
            {
                return false;
            }

            // duplicates are searched within the profile itself
            if (leftOp == null && mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
            {
                leftOp = rightOpAndResult;
            }

            if ((rightOpAndResult.DocumentElement.ChildNodes.Count != 2) ||
                (leftOp.DocumentElement.ChildNodes.Count != 2))
            {
                return false;
            }

            // test if sources node in both docs are present:
            if (!rightOpAndResult.DocumentElement.ChildNodes[0].Name.Equals("sources") ||
                !leftOp.DocumentElement.ChildNodes[0].Name.Equals("sources"))
            {
                return false;
            }

            XmlNode xmlSourcesRightOp = rightOpAndResult.DocumentElement.ChildNodes[0];
            XmlNode xmlSourcesLeftOp = leftOp.DocumentElement.ChildNodes[0];

            // The right side is indexed by Guid and the left by key, so left src keys can be
            // mapped through their Guid to the right's numbering.
            Dictionary<Guid, string> dictSourcesRightOp = new Dictionary<Guid, string>(xmlSourcesRightOp.ChildNodes.Count);
            foreach (XmlNode source in xmlSourcesRightOp.ChildNodes)
            {
                dictSourcesRightOp.Add(new Guid(source.FirstChild.Value), source.Attributes["key"].Value);
            }

            Dictionary<string, Guid> dictSourcesLeftOp = new Dictionary<string, Guid>(xmlSourcesLeftOp.ChildNodes.Count);
            foreach (XmlNode source in xmlSourcesLeftOp.ChildNodes)
            {
                dictSourcesLeftOp.Add(source.Attributes["key"].Value, new Guid(source.FirstChild.Value));
            }

            XmlNode xmlListRightOp = rightOpAndResult.DocumentElement.ChildNodes[1];

            // In duplicate mode the left list is passed as null, and MergeListNodes points it at
            // the right list itself.
            if (!MergeListNodes(mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS ? null :
                leftOp.DocumentElement.ChildNodes[1], ref xmlListRightOp, mode, dictSourcesLeftOp, ref dictSourcesRightOp, ref errorMsg))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges the two input node profiles according to the specified merge mode. 
        /// Assumes the xmlnodes are valid sub trees of Portable Personality profile XML documents.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand. Also stores the result.</param>
        /// <param name="mode">MERGE: merges two node profiles  
        /// MERGE_DUPLICATE_KEYS: merges two xml node profiles of the same level substituting two item or list 
        /// nodes having identical ID attributes and identical merge key attributes by one node 
        /// SUBTRACT: subtracts a node profile and a node profile</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        private static bool MergeNodes(XmlNode leftOp, ref XmlNode rightOpAndResult,
            PpXmlProcessingMode mode, Dictionary<string, Guid> leftOpSources,
            ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            if (!rightOpAndResult.Name.Equals(leftOp.Name))
            {
                throw new ArgumentException("Node types do not match");
            }

            if (rightOpAndResult.Name.Equals("info") && leftOp.Name.Equals("info"))
            {
                return MergeInfoNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            else if (rightOpAndResult.Name.Equals("item") && leftOp.Name.Equals("item"))
            {
                return MergeItemNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            else if (rightOpAndResult.Name.Equals("list") && leftOp.Name.Equals("list"))
            {
                return MergeListNodes(leftOp, ref rightOpAndResult, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg);
            }
            else
            {
                throw new ArgumentException("Invalid Node Types \"" + rightOpAndResult.Name + "\"");
            }
        }

        /// <summary>
        /// Merges the two input list nodes according to the specified merge mode. 
        /// Assumes the xmlnodes are valid sub trees of Portable Personality profile XML documents.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand. Also stores the result.</param>
        /// <param name="mode">MERGE: merges two node profiles  
        /// MERGE_DUPLICATE_KEYS: merges two xml profiles filtering duplicate item or list 
        /// nodes having identical attribute ID 
        /// SUBTRACT: subtracts a node profile and a node profile</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        private static bool MergeListNodes(XmlNode leftOp, ref XmlNode rightOpAndResult,
            PpXmlProcessingMode mode, Dictionary<string, Guid> leftOpSources,
            ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            // duplicates are searched within the node itself
            if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
            {
                leftOp = rightOpAndResult;
            }

            if ((rightOpAndResult.Name != "list") ||
                (leftOp.Name != "list"))
            {
                return false;
            }

            // index 0: merge keys of the list, index 1: merge key values of the current child node
            string[][] rightOpKeys = new string[2][];
            string[][] leftOpKeys = new string[2][];

            // look for merge keys:
            rightOpKeys[0] = XmlTools.ExtractMergeKeys(rightOpAndResult);
            leftOpKeys[0] = XmlTools.ExtractMergeKeys(leftOp);

            // check if sibling nodes have the same merge keys (one list may only have one ,not m possible set of keys)
            if ((leftOpKeys[0] == null) ^ (rightOpKeys[0] == null))
            {
                return false;
            }
            // ignore possibly incomplete left profiles
            else if (leftOpKeys[0] != null && rightOpKeys[0] != null)
            {
                if (!Tools.IsEqual(rightOpKeys[0], leftOpKeys[0], false))
                {
                    return false;
                }
            }
            // look through all child nodes:
            for (int i = 0; i < leftOp.ChildNodes.Count; i++)
            {
                bool curContentReplaced = false;

                XmlNode cur1 = leftOp.ChildNodes[i];

                int length = rightOpAndResult.ChildNodes.Count;

                // elements must have an id attribute
                if (!XmlTools.HasAttribute(cur1, "id"))
                {
                    // Children without an id are removed from the left operand and not matched;
                    // the next child has moved into this index.
                    XmlTools.RemoveNode(cur1);
                    i--;
                    continue;
                }

                // check for item nodes predecessing finding an info node matching the merge key:
                if (cur1.Name.Equals("item"))
                {
                    leftOpKeys[1] = XmlTools.GetMergeKeyValues(cur1, leftOpKeys[0], false);
                    if (leftOpKeys[1] == null)
                    {
                        XmlTools.RemoveNode(cur1);
                        i--;
                        continue;
                    }
                }

                // Duplicate search compares a node only with the nodes after it in the same list;
                // merging two profiles compares against every right child.
                for (int j = mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS ? i + 1 : 0; j < length; j++)
                {
                    try
                    {
                        XmlNode cur2 = rightOpAndResult.ChildNodes[j];

                        // elements must have an id attribute
                        if (!XmlTools.HasAttribute(cur2, "id"))
                        {
                            XmlTools.RemoveNode(cur2);
                            j--;
                            length--;
                            continue;
                        }
                        if (cur2.Name == cur1.Name && cur2.Attributes["id"].Value ==
                            cur1.Attributes["id"].Value)
                        {
                            if (cur2.Name == "list")
                            {
                                // Nested lists match only when id and merge key set are both
                                // equal; otherwise they are treated as different lists.
                                if (!Tools.IsEqual(XmlTools.ExtractMergeKeys(cur2), XmlTools.ExtractMergeKeys(cur1), true))
                                {
                                    continue;
                                }

                                if (MergeListNodes(cur1, ref cur2, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg))
                                    curContentReplaced = true;
                            }
                            else if (cur2.Name == "item")
                            {
                                rightOpKeys[1] = XmlTools.GetMergeKeyValues(cur2, rightOpKeys[0], false);

                                // check merge keys of the item nodes:
                                if (null == rightOpKeys[1])
                                {
                                    XmlTools.RemoveNode(cur2);
                                    length--;
                                }
                                // Items with the same id still count as different entries when
                                // their merge key values differ.
                                if (!Tools.IsEqual(leftOpKeys[1], rightOpKeys[1], true))
                                {
                                    continue;
                                }

                                if (MergeItemNodes(cur1, ref cur2, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg))
                                    curContentReplaced = true;
                            }
                            else if (cur2.Name == "info")
                            {
                                if (MergeInfoNodes(cur1, ref cur2, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg))
                                    curContentReplaced = true;
                            }
                            // should not occur since nodes are validated before
                            else
                            {
                                throw new XmlException("invalid XML nodes: " + cur2.ToString() + " and " + cur1.ToString());
                            }

                            // merging occured?
                            if (curContentReplaced)
                            {
                                // When merging two operands, one match per left child is enough,
                                // so the scan stops at the first merge.
                                if (mode == PpXmlProcessingMode.MERGE ||
                                    mode == PpXmlProcessingMode.SUBTRACT)
                                {
                                    break;
                                }

                                // if mode is MERGE_DUPLICATE_KEYS there must be a new idependent copy
                                // which has to be put at the currrent position of the original node:
                                else if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                                {
                                    // ersetze cur1 durch curContent im DOM
                                    rightOpAndResult.ReplaceChild(cur1, leftOp.ChildNodes[i]);
                                    // entferne cur2 aus dem DOM (da beide gleich sind, kann man nun im Pfad der While-
                                    // Schleife ohne Probleme dem cur1 folgen (es kein Nachfolger von cur2)
                                    rightOpAndResult.RemoveChild(rightOpAndResult.ChildNodes[j--]);
                                    // indem man cur1 mit cur2 vertauscht wird statt kopie an die Position von cur1
                                    // der neue Rest an den Schluß des Vergleichsknotens geschaufelt
                                    length--;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg.Add(e.Message);
                    }
                }


                // nothing matching found? apend at end of rightOpAndResult:
                if (!curContentReplaced)
                {
                    // Unmatched left children are copied into the right document so the result
                    // covers both operands; in duplicate mode the node is already there.
                    switch (mode)
                    {
                        case PpXmlProcessingMode.MERGE:
                        case PpXmlProcessingMode.SUBTRACT:
                            rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(cur1, true));
                            break;
                        case PpXmlProcessingMode.MERGE_DUPLICATE_KEYS:
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Merges the two input item node profiles according to the specified merge mode. 
        /// Assumes the xmlnodes are valid sub trees of Portable Personality profile XML documents.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand. Also stores the result.</param>
        /// <param name="mode">MERGE: merges two node profiles  
        /// MERGE_DUPLICATE_KEYS: merges two xml node profiles of the same level substituting two item or list 
        /// nodes having identical ID attributes and identical merge key attributes by one node and removes 
        /// duplicates of members with attribute ID with identical value 
        /// SUBTRACT: subtracts a node profile and a node profile</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        private static bool MergeItemNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, Dictionary<string, Guid> leftOpSources, ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            if (!XmlTools.HasAttribute(rightOpAndResult, "id") ||
                !XmlTools.HasAttribute(leftOp, "id"))
            {
                return false;
            }

            if ((rightOpAndResult.Name != "item") ||
                (leftOp.Name != "item") ||
                (rightOpAndResult.Attributes["id"].Value !=
                leftOp.Attributes["id"].Value))
            {
                return false;
            }

            // look through all child nodes:
            for (int i = 0; i < leftOp.ChildNodes.Count; i++)
            {
                bool curContentReplaced = false;
                // The left child is cloned so the left operand is not changed while its copy is
                // merged into the right one.
                XmlNode cur1 = leftOp.ChildNodes[i].Clone();

                // Any child without an id, on either side, stops the whole item merge with false.
                if (!XmlTools.HasAttribute(cur1, "id"))
                {
                    return false;
                }

                int length = rightOpAndResult.ChildNodes.Count;

                for (int j = 0; j < length; j++)
                {
                    try
                    {
                        XmlNode cur2 = rightOpAndResult.ChildNodes[j];

                        if (!XmlTools.HasAttribute(cur2, "id"))
                        {
                            return false;
                        }
                        // Within an item, nested item nodes are never matched; only list and info
                        // children with equal ids are merged.
                        if ((
                            cur2.Name == cur1.Name) &&
                            cur2.Name != "item" &&
                            cur1.Name != "item" &&
                            cur2.Attributes["id"].Value ==
                            cur1.Attributes["id"].Value)
                        {
                            if (cur2.Name == "list")
                            {
                                if (!Tools.IsEqual(XmlTools.ExtractMergeKeys(cur2), XmlTools.ExtractMergeKeys(cur1), true))
                                {
                                    continue;
                                }

                                if (MergeListNodes(cur1, ref cur2, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg))
                                    curContentReplaced = true;
                            }
                            else if (cur2.Name == "info")
                            {
                                if (MergeInfoNodes(cur1, ref cur2, mode, leftOpSources, ref rightOpAndResultSources, ref errorMsg))
                                    curContentReplaced = true;
                            }
                            else
                            {
                                XmlTools.RemoveNode(cur2);
                                length--;
                            }

                            // merging occured?
                            if (curContentReplaced)
                            {
                                if (mode == PpXmlProcessingMode.MERGE ||
                                    mode == PpXmlProcessingMode.SUBTRACT)
                                {
                                    // ersetze cur2 durch cur1 im DOM (stellt sicher, dass der übergeordnete node
                                    // im Pfad der while-Schleife auf den neuen zusammengeführten Knoten zeigt 
                                    // (die Referenz cur2 darf auf keinen Fall ungültig bzw. leer werden, selbst
                                    // wenn man cur2 durch cur1 ersetzt, wird cur2 zu einer leeren Referenz
                                    // weswegen in diesem Fall bereits cur1 auch an der Stelle von cur2 liegen muß
                                    rightOpAndResult.ReplaceChild(cur2, rightOpAndResult.ChildNodes[j]);
                                    break;
                                }
                                else if (mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                                {
                                    // ersetze cur1 durch cur2 im DOM (da beide gleich sind, kann man nun im Pfad 
                                    // der While-Schleife ohne Probleme dem cur1 folgen (es kein Nachfolger von cur2)
                                    rightOpAndResult.ReplaceChild(cur1, leftOp.ChildNodes[i]);
                                    // entferne cur2 aus dem DOM (da beide gleich sind, kann man nun im Pfad der While-
                                    // Schleife ohne Probleme dem cur1 folgen (es kein Nachfolger von cur2)
                                    rightOpAndResult.RemoveChild(rightOpAndResult.ChildNodes[j--]);
                                    // indem man cur1 mit cur2 vertauscht wird statt kopie an die Position von cur1
                                    // der neue Rest an den Schluß des Vergleichsknotens geschaufelt
                                    length--;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg.Add(e.Message);
                    }
                }

                //nothing matching found? apend at end of rightOpAndResult:
                if (!curContentReplaced)
                {
                    switch (mode)
                    {
                        case PpXmlProcessingMode.MERGE:
                        case PpXmlProcessingMode.SUBTRACT:
                            rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(cur1, true));
                            break;
                        case PpXmlProcessingMode.MERGE_DUPLICATE_KEYS:
                            break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Merges the two input info node profiles according to the specified merge mode. 
        /// Assumes the xmlnodes are valid sub trees of Portable Personality profile XML documents.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand. Also stores the result.</param>
        /// <param name="mode">MERGE: merges two node profiles  
        /// MERGE_DUPLICATE_KEYS: merges two xml node profiles of the same level substituting two info nodes 
        /// having identical attribute ID and removes duplicates of item nodes with attribute ID with 
        /// identical value and merge key attribute 
        /// SUBTRACT: subtracts a node profile and a node profile</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; otherwise False</returns>
        private static bool MergeInfoNodes(XmlNode leftOp, ref XmlNode rightOpAndResult,
            PpXmlProcessingMode mode, Dictionary<string, Guid> leftOpSources,
            ref Dictionary<Guid, string> rightOpAndResultSources, ref List<string> errorMsg)
        {
            XmlNode resultCopy = rightOpAndResult;

            PpMergeMode[] infoMergeMode = new PpMergeMode[2];

            XmlNode[] infoNodes = { leftOp, rightOpAndResult };
            for (int i = 0; i < 2; i++)
            {
                if (infoNodes[i].LocalName != "info")
                {
                    return false;
                }
                if (!XmlTools.HasAttribute(infoNodes[i], "id"))
                {
                    return false;
                }
                if (!infoNodes[i].HasChildNodes)
                {
                    return false;
                }

                foreach (XmlNode values in infoNodes[i])
                {
                    if (values.LocalName != "value")
                    {
                        return false;
                    }
                    if (!XmlTools.HasAttribute(values, "src"))
                    {
                        return false;
                    }
                }
                try
                {
                    // A missing or non-numeric mergemode attribute, or one that PpConverter
                    // rejects, is reported as an XmlException instead of a false return.
                    int mm = int.Parse(infoNodes[i].Attributes["mergemode"].Value);
                    if (PpConverter.IsValidMergeMode(mm))
                    {
                        infoMergeMode[i] = (PpMergeMode)mm;
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    throw new XmlException("invalid merge mode in XML node: " + infoNodes[i].ToString());
                }
            }

            if (rightOpAndResult.Attributes["id"].Value != leftOp.Attributes["id"].Value)
            {
                return false;
            }

            // Two info nodes are combined only when they have the same merge mode, because the
            // mode decides how their values are combined.
            if (infoMergeMode[0] != infoMergeMode[1])
            {
                return false;
            }

            // start operation, finally: the merging:
            Stack<XmlNode> leftNodesStack = new Stack<XmlNode>();
            List<Guid> newSources = new List<Guid>();
            string[] leftOpSourceIDs = null;
            string[] newLeftOpSourceIDs = null;

            try
            {
                foreach (XmlNode value in leftOp.ChildNodes)
                {
                    // push child nodes onto stack for processing in other profile
                    leftNodesStack.Push(value);

                    // change source attribute to the keys of the sources of the right document
                    // (if a source is not known yet, a new key is assigned)
                    leftOpSourceIDs = value.Attributes["src"].Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
                    newLeftOpSourceIDs = new string[leftOpSourceIDs.Length];

                    for (int j = 0; j < leftOpSourceIDs.Length; j++)
                    {
                        // Each left source key is translated to its Guid and then to the right
                        // document's key for that Guid; an unknown Guid gets the next key, Count +
                        // 1, so with 3 known sources a new one becomes "4".
                        Guid tempGuid = leftOpSources[leftOpSourceIDs[j]];
                        string tempSource = string.Empty;

                        // look up, if this key is already known in the list of sources
                        // of the right pp document
                        if (!rightOpAndResultSources.TryGetValue(tempGuid, out tempSource))
                        {
                            tempSource = (rightOpAndResultSources.Count + 1).ToString();
                            rightOpAndResultSources[tempGuid] = tempSource;
                            newSources.Add(tempGuid);
                        }
                        newLeftOpSourceIDs[j] = tempSource;
                    }

                    // sort again:
                    Array.Sort(newLeftOpSourceIDs);

                    value.Attributes["src"].Value = String.Join(PpProtocolCodec.SeperatorForList,
                        newLeftOpSourceIDs);

                    // merge the nodes on the stack with the value nodes of the right and result info node
                    for (int j = 0; j < rightOpAndResult.ChildNodes.Count; j++)
                    {
                        XmlNode values2 = resultCopy.ChildNodes[j];
                        List<XmlNode> mergeResult = null;

                        // The stack top is tried against each right value node in turn; nodes
                        // returned by a merge are pushed back and the scan restarts at index 0, so
                        // split parts are matched against every right value again.
                        XmlNode temp = leftNodesStack.Pop();

                        bool wasMerged = MergeValueNodes(temp, ref values2, mode,
                            infoMergeMode[0], out mergeResult, ref errorMsg);

                        if (wasMerged)
                        {
                            // insert returned nodes into left stack to be merged again
                            foreach (XmlNode curNode in mergeResult)
                            {
                                leftNodesStack.Push(curNode);
                            }

                            if (leftNodesStack.Count > 0)
                            {
                                // start another round, merge the rest with the right 
                                j = -1;
                                continue;
                            }

                            // merged entirely, done
                            break;
                        }

                        // put the node back onto the stack
                        leftNodesStack.Push(temp);
                    }

                    // add all remaining unmerged nodes to the right merge result
                    while (leftNodesStack.Count != 0)
                    {
                        rightOpAndResult.AppendChild(rightOpAndResult.OwnerDocument.ImportNode(leftNodesStack.Pop(), true));
                    }
                }

                // add newly encountered sources to the right op:
                foreach (Guid guid_i in newSources)
                {
                    XmlElement newNode = rightOpAndResult.OwnerDocument.CreateElement("src");
                    newNode.SetAttribute("key", rightOpAndResult.OwnerDocument.NamespaceURI, rightOpAndResultSources[guid_i]);
                    newNode.AppendChild(rightOpAndResult.OwnerDocument.CreateTextNode(guid_i.ToString()));
                    rightOpAndResult.OwnerDocument.DocumentElement.ChildNodes[0].AppendChild(newNode);
                }

                rightOpAndResult = resultCopy;
            }
            catch (Exception e)
            {
                // On any failure, the keys added to the dictionary during this call are taken back
                // out, so a later call does not reuse keys that never reached the document. The
                // failure is reported; true keeps the caller from appending the left node beside
                // the right one with the same id.
                errorMsg.Add("Info nodes " + leftOp.Attributes["id"].Value + " could not be merged: " + e.Message);
                foreach (Guid guid_i in newSources)
                {
                    rightOpAndResultSources.Remove(guid_i);
                }
            }

            return true;
        }

        /// <summary>
        /// Merges two Xml info value nodes according to their merge mode.
        /// </summary>
        /// <param name="leftOp">The left operand.</param>
        /// <param name="rightOpAndResult">The right operand.</param>
        /// <param name="mode">MERGE: merges two node profiles  
        /// MERGE_DUPLICATE_KEYS: merges two xml node profiles of the same level substituting two value 
        /// nodes having identical attribute ID and removes duplicates of value nodes 
        /// SUBTRACT: subtracts a node profile and a node profile</param>
        /// <param name="mergeMode">merge mode of the info nodes</param>
        /// <param name="returnNodes">Returns: value nodes which still have to be merged</param>
        /// <param name="errorMsg">Return value: Error Messages</param>
        /// <returns>True: if merged successfully; False: if the nodes could not be merged</returns>
        private static bool MergeValueNodes(XmlNode leftOp, ref XmlNode rightOpAndResult, PpXmlProcessingMode mode, PpMergeMode mergeMode, out List<XmlNode> returnNodes, ref List<string> errorMsg)
        {
            returnNodes = new List<XmlNode>();

            string[] valueStrings = new string[2] { "", "" };
            XmlNode[] valueNodes = new XmlNode[2] { leftOp, rightOpAndResult };

            string[][] valueSourceIDs = new string[2][];

            for (int i = 0; i < valueNodes.Length; i++)
            {
                // A value element may be empty, which leaves its value as an empty string, or may
                // hold exactly one text node; anything else is rejected.
                if (valueNodes[i].ChildNodes.Count >= 1)
                {
                    if (valueNodes[i].ChildNodes.Count == 1 &&

                        valueNodes[i].FirstChild.NodeType == XmlNodeType.Text)
                    {
                        valueStrings[i] = valueNodes[i].FirstChild.Value;
                    }
                    else
                    {
                        throw new PpException("Value element must not have child nodes other than a text value");
                    }
                }

                valueSourceIDs[i] = valueNodes[i].Attributes["src"].Value.Split(PpProtocolCodec.SeperatorForList.ToCharArray());
            }

            string leftOpValueStr = valueStrings[0];
            string rightOpValueStr = valueStrings[1];
            string[] leftOpValueSourceIDs = valueSourceIDs[0];
            string[] rightOpValueSourceIDs = valueSourceIDs[1];

            valueSourceIDs = null;
            valueStrings = null;
            valueNodes = null;

            // used in the number and boolean value case (see switch statement below)
            bool rightOpValue_b = false;
            int rightOpValue_i = 0;
            int leftOpValue_i = 0;
            double rightOpValue_d = 0;
            double leftOpValue_d = 0;
            bool leftOpValue_b = false;
            bool isFloatValue = false;

            try
            {
                switch (mergeMode)
                {
                    case PpMergeMode.MERGE_INTEGER:
                    case PpMergeMode.MERGE_MIN:
                    case PpMergeMode.MERGE_MULTIPLY:
                    case PpMergeMode.MERGE_MAX:
                        // either value string contains a '.' (value represents float)
                        if (-1 != rightOpValueStr.IndexOf(".") || -1 != leftOpValueStr.IndexOf("."))
                        {
                            isFloatValue = true;
                            rightOpValue_d = double.Parse(rightOpValueStr);
                            leftOpValue_d = double.Parse(leftOpValueStr);
                        }
                        else
                        {
                            isFloatValue = false;
                            rightOpValue_i = int.Parse(rightOpValueStr);
                            leftOpValue_i = int.Parse(leftOpValueStr);
                        }
                        break;
                    case PpMergeMode.MERGE_ENABLED:
                    case PpMergeMode.MERGE_DISABLED:
                    case PpMergeMode.MERGE_OVERRIDE:
                        rightOpValue_b = bool.Parse(rightOpValueStr);
                        leftOpValue_b = bool.Parse(leftOpValueStr);
                        break;
                }
            }
            catch (Exception e)
            {
                throw new PpException("Error occurred when parsing values from VALUE nodes " +
                    leftOp.ToString() + " and " + rightOpAndResult.ToString() +
                    ". Exception: " + e.ToString());
            }

            if (mergeMode == PpMergeMode.MERGE_KEY ||
                mergeMode == PpMergeMode.MERGE_TEST)
            {
                if (leftOpValueStr == rightOpValueStr)
                {
                    if (mode == PpXmlProcessingMode.MERGE ||
                        mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                    {
                        // merge source IDs, values do not change
                        string[] tempUnion = Tools.Union(rightOpValueSourceIDs, leftOpValueSourceIDs);
                        Array.Sort(tempUnion);
                        rightOpAndResult.Attributes["src"].Value =
                            String.Join(PpProtocolCodec.SeperatorForList, tempUnion);
                        leftOp = null;
                    }
                    else if (mode == PpXmlProcessingMode.SUBTRACT)
                    {
                        // When subtracting, the left node keeps only the source keys the right
                        // node does not have; if every key is covered, the left node is dropped
                        // entirely.
                        string[] tempRelativeComplement = Tools.BuildRelativeComplement<string>(leftOpValueSourceIDs, rightOpValueSourceIDs);
                        // source IDs fully reference to this node            
                        if (tempRelativeComplement.Length == 0)
                        {
                            leftOp = null;
                        }
                        // source IDs are subset of values attribute
                        else
                        {
                            leftOp.Attributes["src"].Value =
                                String.Join(PpProtocolCodec.SeperatorForList, tempRelativeComplement);
                            returnNodes.Add(leftOp);
                        }
                    }
                    return true;
                }
                else
                {
                    if (mergeMode == PpMergeMode.MERGE_KEY)
                    {
                        // MERGE_KEY values must match, because they identify the entry; different
                        // key values stop the merge with an exception instead of being treated as
                        // a conflict.
                        throw new PpException("Value nodes cannot be merged, because their MergeMode is MERGE_KEY, but their values differ");
                    }

                    // conflict!
                    returnNodes.Add(leftOp);
                    return false;
                }
            }
            else if (mergeMode == PpMergeMode.MERGE_ADD)
            {
                if (leftOpValueStr == rightOpValueStr)
                {
                    if (mode == PpXmlProcessingMode.MERGE ||
                        mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                    {
                        // add single-source values
                        string[] tempUnion = Tools.Combine(leftOpValueSourceIDs, rightOpValueSourceIDs);
                        rightOpAndResult.Attributes["src"].Value =
                            String.Join(PpProtocolCodec.SeperatorForList, tempUnion);
                        leftOp = null;
                    }

                    return true;
                }
                else
                {
                    // conflict!
                    returnNodes.Add(leftOp);
                    return false;
                }
            }

            // Value nodes with different values only interact through shared source keys; with no
            // shared key and unequal values the left node goes back to the caller as unmerged.
            string[] leftOpIntersection = Tools.Intersection(leftOpValueSourceIDs, rightOpValueSourceIDs);
            if (leftOpValueStr == rightOpValueStr)
            {
                string[] tempRelativeComplementLeftOpValue = Tools.BuildRelativeComplement<string>(
                    leftOpValueSourceIDs, leftOpIntersection);
                string[] tempRelativeComplementRightOpValue = Tools.BuildRelativeComplement<string>(
                    rightOpValueSourceIDs, leftOpIntersection);
                string[] tempUnion = Tools.Union(tempRelativeComplementLeftOpValue,
                    tempRelativeComplementRightOpValue);

                if (tempUnion.Length > 0)
                {
                    rightOpAndResult.Attributes["src"].Value =
                        String.Join(PpProtocolCodec.SeperatorForList, tempUnion);
                }
                else
                {
                    XmlTools.RemoveNode(rightOpAndResult);
                }

                // Equal values with no shared source key are fully absorbed into the right node's
                // source list, so the left node is not returned for another round.
                if (leftOpIntersection.Length == 0) return true;
            }
            else if (leftOpIntersection.Length > 0)
            {
                // split case, sources of the right node which are not in the left node remain
                string[] tempRelativeComplementRightOpValue = Tools.BuildRelativeComplement<string>(
                    rightOpValueSourceIDs, leftOpValueSourceIDs);
                if (tempRelativeComplementRightOpValue.Length > 0)
                {
                    rightOpAndResult.Attributes["src"].Value =
                        String.Join(PpProtocolCodec.SeperatorForList, tempRelativeComplementRightOpValue);
                }
                else
                {
                    XmlTools.RemoveNode(rightOpAndResult);
                }

                string[] tempRelativeComplementLeftOpValue = Tools.BuildRelativeComplement<string>(
                    leftOpValueSourceIDs, leftOpIntersection);
                if (tempRelativeComplementLeftOpValue.Length > 0)
                {
                    // The left node's own source keys that are not shared are returned as a
                    // separate clone with the old value, so they can still be merged elsewhere.
                    XmlNode cloneAdd = leftOp.Clone();
                    // val1 = oldval1, ids = remainorleftops, return left node
                    cloneAdd.Attributes["src"].Value = String.Join(
                        PpProtocolCodec.SeperatorForList, tempRelativeComplementLeftOpValue);
                    returnNodes.Add(cloneAdd);
                }
            }
            else
            {
                returnNodes.Add(leftOp);
                return false;
            }

            if (leftOpIntersection.Length > 0)
            {
                // From here on, the left node carries only the shared source keys and takes the
                // combined value computed below; it is returned so the caller can try it against
                // the remaining right value nodes.
                leftOp.Attributes["src"].Value = String.Join(
                    PpProtocolCodec.SeperatorForList, leftOpIntersection);

                if (mode == PpXmlProcessingMode.MERGE ||
                    mode == PpXmlProcessingMode.MERGE_DUPLICATE_KEYS)
                {
                    if (mergeMode == PpMergeMode.MERGE_INTEGER)
                    {
                        leftOp.FirstChild.Value = isFloatValue ? String.Format("{0}", leftOpValue_d + rightOpValue_d) :
                            String.Format("{0}", leftOpValue_i + rightOpValue_i);
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MULTIPLY)
                    {
                        leftOp.FirstChild.Value = isFloatValue ? String.Format("{0}", leftOpValue_d * rightOpValue_d) :
                            String.Format("{0}", leftOpValue_i * rightOpValue_i);
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MIN)
                    {
                        if (isFloatValue)
                        {
                            double value = (leftOpValue_d + rightOpValue_d);
                            leftOp.FirstChild.Value = (value > 0 ? String.Format("{0}", value) : "0");
                        }
                        else
                        {
                            int value = (leftOpValue_i + rightOpValue_i);
                            leftOp.FirstChild.Value = (value > 0 ? String.Format("{0}", value) : "0");
                        }
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MAX)
                    {
                        if (isFloatValue)
                        {
                            double value = (leftOpValue_d * rightOpValue_d);
                            leftOp.FirstChild.Value = (value > 0 ? String.Format("{0}", value) : "1");
                        }
                        else
                        {
                            int value = (leftOpValue_i * rightOpValue_i);
                            leftOp.FirstChild.Value = (value > 0 ? String.Format("{0}", value) : "1");
                        }
                    }

                    // val1 && val2, return left node
                    if (mergeMode == PpMergeMode.MERGE_ENABLED)
                    {
                        leftOp.FirstChild.Value = String.Format("{0}",
                            (leftOpValue_b && rightOpValue_b));
                    }

                    // val1 || val2, return left node
                    if (mergeMode == PpMergeMode.MERGE_DISABLED)
                    {
                        leftOp.FirstChild.Value = String.Format("{0}",
                            (leftOpValue_b || rightOpValue_b));
                    }

                    // val1 ^ val2, return left node
                    if (mergeMode == PpMergeMode.MERGE_OVERRIDE)
                    {
                        leftOp.FirstChild.Value = String.Format("{0}",
                            (leftOpValue_b ^ rightOpValue_b));
                    }
                }
                else if (mode == PpXmlProcessingMode.SUBTRACT)
                {
                    if (mergeMode == PpMergeMode.MERGE_INTEGER)
                    {
                        leftOp.FirstChild.Value = isFloatValue ? String.Format("{0}", leftOpValue_d - rightOpValue_d) :
                            String.Format("{0}", leftOpValue_i - rightOpValue_i);
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MULTIPLY)
                    {
                        leftOp.FirstChild.Value = isFloatValue ? String.Format("{0}", leftOpValue_d / rightOpValue_d) :
                            String.Format("{0}", leftOpValue_i / rightOpValue_i);
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MIN)
                    {
                        if (isFloatValue)
                        {
                            leftOp.FirstChild.Value = (rightOpValue_d > leftOpValue_d ?
                                String.Format("{0}", rightOpValue_d - leftOpValue_d) : "0");
                        }
                        else
                        {
                            leftOp.FirstChild.Value = (rightOpValue_i > leftOpValue_i ?
                                String.Format("{0}", rightOpValue_i - leftOpValue_i) : "0");
                        }
                    }
                    else if (mergeMode == PpMergeMode.MERGE_MAX)
                    {
                        if (isFloatValue)
                        {
                            leftOp.FirstChild.Value = (leftOpValue_d > rightOpValue_d ?
                                String.Format("{0}", leftOpValue_d / rightOpValue_d) : "1");
                        }
                        else
                        {
                            leftOp.FirstChild.Value = (leftOpValue_i > rightOpValue_i ?
                                String.Format("{0}", leftOpValue_i / rightOpValue_i) : "1");
                        }
                    }
                }
            }

            returnNodes.Add(leftOp);
            return true;
        }

        private static bool ValidateAndRepairNode(ref XmlNode xmlNode,
            ref Dictionary<string, Guid> dictSources, ref List<string> errorMsg)
        {
            // test for info node
            if (xmlNode.Name.Equals("info"))
            {
                return ValidateAndRepairInfoNode(ref xmlNode, ref dictSources, ref errorMsg);
            }
            // test for item node
            else if (xmlNode.Name.Equals("item"))
            {
                return ValidateAndRepairItemNode(ref xmlNode, ref dictSources, ref errorMsg);
            }
            // test for list node
            else if (xmlNode.Name.Equals("list"))
            {
                return ValidateAndRepairListNode(ref xmlNode, ref dictSources, ref errorMsg);
            }
            // test for sources node
            else if (xmlNode.Name.Equals("sources"))
            {
                return ValidateAndRepairSourcesNode(ref xmlNode, ref errorMsg);
            }
            else
            {
                throw new ArgumentException("Invalid Node Type \"" + xmlNode.Name + "\"");
            }
        }

        private static bool ValidateAndRepairListNode(ref XmlNode listNode,
            ref Dictionary<string, Guid> dictSources, ref List<string> errorMsg)
        {
            // Messages collected before this call, from the sources or an outer list, are kept.
            if (errorMsg == null)
                errorMsg = new List<string>();

            if (listNode.Name != "list")
            {
                throw new ArgumentException("Node is not a list node");
            }

            if (!listNode.HasChildNodes)
            {
                if (listNode.ParentNode.NodeType != XmlNodeType.Document)
                    errorMsg.Add("List node must have at least one child node: " + listNode.OuterXml);
                else
                    errorMsg.Add("Root node must have at least one child node: " + listNode.OuterXml);
                return false;
            }

            string[] templateKeys = XmlTools.ExtractMergeKeys(listNode);
            string[] currentKeys = null;
            List<object[]> listNodes = new List<object[]>(listNode.ChildNodes.Count);
            for (int i = 0; i < listNode.ChildNodes.Count; i++)
            {
                XmlNode tempNode = listNode.ChildNodes[i];

                if (!ValidateAndRepairNode(ref tempNode, ref dictSources, ref errorMsg))
                {
                    // Invalid children are removed and i is decreased, so the next child, which
                    // has moved into this index, is still checked.
                    XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                    continue;
                }
                listNode.ReplaceChild(tempNode, listNode.ChildNodes[i]);

                // check if each node has the minimum needed merge keys:
                if (null == (currentKeys = XmlTools.GetMergeKeyValues(listNode.ChildNodes[i], templateKeys, false)))
                {
                    errorMsg.Add("Removing child node because it misses a merge key: " + listNode.ChildNodes[i].OuterXml);
                    XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                    continue;
                }

                bool hasDuplicate = false;
                // check for duplicate itemnodes (by means of the identity of the first n merge keys)
                for (int j = 0; j < listNodes.Count; j++)
                {
                    // Two children are duplicates when their merge key values are equal; the first
                    // one seen is kept, and with MergeDuplicateKeys the later one is merged into
                    // it before it is removed.
                    if (Tools.IsEqual((string[])listNodes[j][1], currentKeys, false))
                    {
                        int firstNodeBehindIndex = (int)listNodes[j][0];
                        if (Config.MergeDuplicateKeys)
                        {
                            if (templateKeys != null)
                            {
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", templateKeys) + "] found. Merging " +
                                    tempNode.Name + " nodes: " + listNode.ChildNodes[firstNodeBehindIndex].OuterXml + " and " +
                                    listNode.ChildNodes[i].OuterXml);
                            }
                            else
                            {
                                errorMsg.Add("Duplicate list child nodes found (No merge keys were specified, " +
                                    "so the combination of id attribute and node type must be unique). Merging nodes: " +
                                    listNode.ChildNodes[firstNodeBehindIndex].OuterXml + " and " +
                                    listNode.ChildNodes[i].OuterXml);
                            }
                            XmlNode firstNode = listNode.ChildNodes[firstNodeBehindIndex];
                            Dictionary<Guid, string> dictSourceKeys = new Dictionary<Guid, string>(dictSources.Count);
                            foreach (KeyValuePair<string, Guid> item in dictSources)
                            {
                                dictSourceKeys.Add(item.Value, item.Key);
                            }
                            AddNodes(listNode.ChildNodes[i], ref firstNode, ref dictSourceKeys, ref errorMsg);
                            listNode.ReplaceChild(firstNode, listNode.ChildNodes[firstNodeBehindIndex]);
                        }
                        else
                        {
                            if (templateKeys != null)
                            {
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", templateKeys) +
                                    "] found. Deleting " + tempNode.Name + " node: " +
                                    listNode.ChildNodes[firstNodeBehindIndex].OuterXml);
                            }
                            else
                            {
                                errorMsg.Add("Duplicate " + tempNode.Name + " nodes found (No merge keys were specified). Deleting " +
                                    tempNode.Name + " node: " + listNode.ChildNodes[firstNodeBehindIndex].OuterXml);
                            }
                        }
                        XmlTools.RemoveNode(listNode.ChildNodes[i--]);
                        hasDuplicate = true;
                        break;
                    }
                }
                if (!hasDuplicate)
                {
                    listNodes.Add(new object[] { i, currentKeys });
                }
            }

            // Repairs can remove every child, so emptiness is checked again at the end.
            if (!listNode.HasChildNodes)
            {
                if (listNode.ParentNode.NodeType != XmlNodeType.Document)
                {
                    errorMsg.Add("List node must have at least one child node: " + listNode.OuterXml);
                }
                else
                {
                    errorMsg.Add("Root node must have at least one child node: " + listNode.OuterXml);
                }
                return false;
            }

            return true;
        }

        private static bool ValidateAndRepairItemNode(ref XmlNode itemNode,
            ref Dictionary<string, Guid> dictSources, ref List<string> errorMsg)
        {
            if (itemNode.Name != "item")
            {
                throw new ArgumentException("Node is not an item node");
            }

            if (!itemNode.HasChildNodes)
            {
                errorMsg.Add("Item node must have at least one child node: " + itemNode.OuterXml);
                return false;
            }

            if (!XmlTools.HasAttribute(itemNode, "id"))
            {
                errorMsg.Add("Item node does not have the \"id\" attribute: " + itemNode.OuterXml);
                return false;
            }

            string[] currentKeys = null;
            List<object[]> itemNodes = new List<object[]>(itemNode.ChildNodes.Count);
            for (int i = 0; i < itemNode.ChildNodes.Count; i++)
            {
                XmlNode tempNode = itemNode.ChildNodes[i];

                if (!tempNode.Name.Equals("info") &&
                    !tempNode.Name.Equals("list"))
                {
                    errorMsg.Add("Item nodes must only have child nodes of type info or list. Removing node: " + tempNode.OuterXml);
                    XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                    continue;
                }
                else
                {
                    if (!ValidateAndRepairNode(ref tempNode, ref dictSources, ref errorMsg))
                    {
                        XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                        continue;
                    }
                    itemNode.ReplaceChild(tempNode, itemNode.ChildNodes[i]);

                    // Item children are checked for key values without a template key list, unlike
                    // list children, which use the list's merge keys.
                    if (null == (currentKeys = XmlTools.GetMergeKeyValues(itemNode.ChildNodes[i],
                        null, false)))
                    {
                        errorMsg.Add("Removing child node because it misses a merge key: " + itemNode.ChildNodes[i].OuterXml);
                        XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                        continue;
                    }

                    bool hasDuplicate = false;
                    // check for duplicate itemnodes (by means of the identity of the first n merge keys)
                    for (int j = 0; j < itemNodes.Count; j++)
                    {
                        if (Tools.IsEqual((string[])itemNodes[j][1], currentKeys, false))
                        {
                            int firstNodeBehindIndex = (int)itemNodes[j][0];
                            if (Config.MergeDuplicateKeys)
                            {
                                errorMsg.Add("Duplicate item child nodes found. Merging nodes: " +
                                    itemNode.ChildNodes[firstNodeBehindIndex].OuterXml + " and " + itemNode.ChildNodes[i].OuterXml);
                                XmlNode firstNode = itemNode.ChildNodes[firstNodeBehindIndex];
                                Dictionary<Guid, string> dictSourceKeys = new Dictionary<Guid, string>(dictSources.Count);
                                foreach (KeyValuePair<string, Guid> item in dictSources)
                                {
                                    dictSourceKeys.Add(item.Value, item.Key);
                                }
                                AddNodes(itemNode.ChildNodes[i], ref firstNode, ref dictSourceKeys, ref errorMsg);
                                itemNode.ReplaceChild(firstNode, itemNode.ChildNodes[firstNodeBehindIndex]);
                            }
                            else
                            {
                                errorMsg.Add("Duplicate item child nodes found. Deleting " + tempNode.Name + " node: " +
                                    itemNode.ChildNodes[firstNodeBehindIndex].OuterXml);
                            }
                            XmlTools.RemoveNode(itemNode.ChildNodes[i--]);
                            hasDuplicate = true;
                            break;
                        }
                    }
                    if (!hasDuplicate)
                    {
                        itemNodes.Add(new object[] { i, currentKeys });
                    }
                }
            }

            if (!itemNode.HasChildNodes)
            {
                errorMsg.Add("Item node must have at least one child node: " + itemNode.OuterXml);
                return false;
            }

            return true;
        }

        private static bool ValidateAndRepairInfoNode(ref XmlNode infoNode,
            ref Dictionary<string, Guid> dictSources, ref List<string> errorMsg)
        {
            if (infoNode.Name != "info")
            {
                throw new ArgumentException("Node is not an info node");
            }

            if (infoNode.HasChildNodes)
            {
                if (infoNode.ChildNodes.Count > 1)
                {
                    errorMsg.Add("Info node must not have more then one child nodes: " + infoNode.OuterXml);
                    return false;
                }
            }

            // every info node must have id and mergemode attribute:
            if (!XmlTools.HasAttribute(infoNode, "id"))
            {
                errorMsg.Add("Info node does not have the \"id\" attribute: " + infoNode.OuterXml);
                return false;
            }
            if (!XmlTools.HasAttribute(infoNode, "mergemode"))
            {
                errorMsg.Add("Info node does not have the \"mergemode\" attribute: " + infoNode.OuterXml);
                return false;
            }
            int mode;
            try
            {
                mode = int.Parse(infoNode.Attributes["mergemode"].Value);
                if (!PpConverter.IsValidMergeMode(mode))
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                errorMsg.Add("Invalid merge mode in info node: " + infoNode.ToString());
                return false;
            }

            // info node test, check if keys in surrounding list make this node a key info node
            if (infoNode.ParentNode.NodeType == XmlNodeType.Document)
            {
                errorMsg.Add("Info node must not be the root node: " + infoNode.ToString());
                return false;
            }
            XmlNode surroundingListNode = infoNode.ParentNode;
            // The nearest enclosing list decides which info ids are merge keys.
            while (!surroundingListNode.Name.Equals("list"))
            {
                surroundingListNode = surroundingListNode.ParentNode;
            }

            // check if XML node is a key node
            string[] keys = XmlTools.ExtractMergeKeys(surroundingListNode);
            if (keys != null)
            {
                foreach (string key_i in keys)
                {
                    // An info node whose id is one of the list's merge keys must use
                    // Config.MergeKeyMode; it is corrected in place, or, when Config.AbortOnError
                    // is set, an XmlException is thrown.
                    if (key_i.Equals(infoNode.Attributes["id"].Value) &&
                        mode != (int)Config.MergeKeyMode)
                    {
                        if (Config.AbortOnError)
                        {
                            errorMsg.Add("Info nodes which are merge keys must always have merge mode " + Config.MergeKeyMode.ToString());
                            throw new XmlException();
                        }
                        else
                        {
                            errorMsg.Add("Changing merge mode of key info node from " + ((PpMergeMode)mode).ToString() + " to " +
                                Config.MergeKeyMode.ToString());
                            infoNode.Attributes["mergemode"].Value =
                                ((int)Config.MergeKeyMode).ToString();
                        }
                    }
                }
            }
            return true;
        }

        private static bool ValidateAndRepairSourcesNode(ref XmlNode sourcesNode, ref List<string> errorMsg)
        {
            if (sourcesNode.Name != "sources")
            {
                throw new ArgumentException("Node is not a sources node");
            }

            try
            {
                if (!sourcesNode.OwnerDocument.DocumentElement.ChildNodes[0].Equals(sourcesNode))
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                errorMsg.Add("Sources node must be first child Node of the XML document's root node: " + sourcesNode.ToString());
                return false;
            }

            if (sourcesNode.HasChildNodes)
            {
                // The entries are checked from the last one, so removing an invalid entry does not
                // move an entry that is still to be checked.
                for (int i = sourcesNode.ChildNodes.Count - 1; i >= 0; i--)
                {
                    XmlNode source = sourcesNode.ChildNodes[i];
                    if (!source.Name.Equals("src"))
                    {
                        errorMsg.Add("Sources contributer node must be named \"src\": " + source.InnerXml);
                        XmlTools.RemoveNode(source);
                        continue;
                    }
                    if (!XmlTools.HasAttribute(source, "key"))
                    {
                        errorMsg.Add("Sources contributer node must have tag \"key\": " + source.InnerXml);
                        XmlTools.RemoveNode(source);
                        continue;
                    }
                    if (!source.HasChildNodes)
                    {
                        errorMsg.Add("Sources contributer node must have a value: " + source.InnerXml);
                        XmlTools.RemoveNode(source);
                        continue;
                    }
                    if (source.ChildNodes.Count != 1)
                    {
                        errorMsg.Add("Sources contributer node must have one child node: " + source.InnerXml);
                        XmlTools.RemoveNode(source);
                        continue;
                    }
                    if (source.ChildNodes[0].Value.Equals(string.Empty))
                    {
                        errorMsg.Add("Sources contributer node must not have an empty value: " + source.InnerXml);
                        XmlTools.RemoveNode(source);
                        continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Recursively processes every node of a dirty profile to create a clean one 
        /// (item, list and info nodes are replaced by elements named after their ID)
        /// </summary>
        private static bool CreateCleanProfileRecursive(XmlNode dirtyNode, ref XmlNode cleanNode)
        {
            XmlNode dirtyChildNodeCopy;

            // Info nodes end the recursion: their value children are moved over directly and are
            // not processed further.
            if ((0 == string.Compare(dirtyNode.Name, "info", true)))
            {
                return CreateCleanInfoNode(dirtyNode, out cleanNode);
            }

            if ((0 == string.Compare(dirtyNode.Name, "item", true)))
            {
                if (!CreateCleanItemNode(dirtyNode, out cleanNode))
                    return false;
            }

            if ((0 == string.Compare(dirtyNode.Name, "list", true)))
            {
                if (!CreateCleanListNode(dirtyNode, out cleanNode))
                    return false;

                // sort case dependent:
                SortListChildNodes(ref dirtyNode);
            }

            // recursion:
            if (!dirtyNode.HasChildNodes)
            {
                return true;
            }
            else
            {
                dirtyChildNodeCopy = null;

                foreach (XmlNode curChildNode in dirtyNode.ChildNodes)
                {
                    if (!CreateCleanProfileRecursive(curChildNode, ref dirtyChildNodeCopy))
                        return false;
                    // Every clean child is appended under the element created for the current
                    // dirty node.
                    cleanNode.AppendChild(dirtyChildNodeCopy);
                }
            }
            return true;
        }

        private static bool CreateCleanListNode(XmlNode xmlNode, out XmlNode cleanNode)
        {
            string id = xmlNode.Attributes["id"].Value;

            cleanNode = xmlNode.OwnerDocument.CreateElement(id);

            return true;
        }

        private static bool CreateCleanItemNode(XmlNode xmlNode, out XmlNode cleanNode)
        {
            string id = xmlNode.Attributes["id"].Value;

            cleanNode = xmlNode.OwnerDocument.CreateElement(id);

            return true;
        }

        private static bool CreateCleanInfoNode(XmlNode xmlNode, out XmlNode cleanNode)
        {
            string id = xmlNode.Attributes["id"].Value;

            cleanNode = xmlNode.OwnerDocument.CreateElement(id);

            if (xmlNode.HasChildNodes)
            {
                foreach (XmlNode valueNodeCopy in xmlNode.ChildNodes)
                {
                    // A copy is appended, so the dirty info node keeps its children while the
                    // loop runs over them.
                    cleanNode.AppendChild(valueNodeCopy.Clone());
                }
            }

            return true;
        }

        private static bool SortListChildNodes(ref XmlNode xmlNode)
        {
            if (!XmlTools.HasAttribute(xmlNode, "id"))
                return false;

            if (0 != string.Compare(xmlNode.Name, "list", true))
                return false;

            // if no sort key is present, do nothing and return
            if (!XmlTools.HasAttribute(xmlNode, "sort"))
                return true;

            string sortKey = xmlNode.Attributes["sort"].Value;

            string mergeMode = "";

            XmlNode[] temp = new XmlNode[xmlNode.ChildNodes.Count];
            for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
            {
                temp[i] = xmlNode.ChildNodes[i];
            }

            bool keyFound = false;

            foreach (XmlNode item in xmlNode.ChildNodes)
            {
                if (0 == string.Compare(item.Name, "item", true))
                {
                    foreach (XmlNode key in item.ChildNodes)
                    {
                        // The sort key's merge mode is taken from the first item that has an info
                        // child with the sort id; ids are compared without regard to case.
                        if (0 == string.Compare(key.Attributes["id"].Value, sortKey, true))
                        {
                            if (XmlTools.HasAttribute(key, "mergemode"))
                                mergeMode = key.Attributes["mergemode"].Value;
                            keyFound = true;
                            break;
                        }
                    }
                    if (keyFound)
                        break;
                }
            }
            if (!keyFound)
                return false;

            try
            {
                // parse mode as short to check if it's correct
                short mm = short.Parse(mergeMode);
                // An unknown merge mode leaves the list unsorted but still counts as success.
                if (!PpConverter.IsValidMergeMode(mm))
                {
                    return true;
                }
                XmlListChildNodeComparer comp = new XmlListChildNodeComparer(sortKey, (PpMergeMode)mm);

                Array.Sort(temp, comp);

                // The children were copied to an array first, because they are removed from the
                // live child list before they are appended again in sorted order; the list's
                // attributes stay.
                while (xmlNode.HasChildNodes)
                    xmlNode.RemoveChild(xmlNode.FirstChild);

                foreach (XmlNode curChildNode in temp)
                {
                    xmlNode.AppendChild(curChildNode);
                }
            }
            catch (ArgumentException)
            {
                // do nothing
            }
            return true;
        }

        #endregion Private Methods


    }
}
