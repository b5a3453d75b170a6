namespace PortablePersonality.Service
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using PortablePersonality.Protocol;

    /// <summary>
    /// This class is used to create a client's user profile XML document from the commands this client sends
    /// </summary>
    public class ClientProfileCreator
    {
        private const string CONTENT_ROOT_NODE_ID = "profile";
        private Client m_client = null;
        private Stack<string> m_idStack = null;
        private Stack<object[]> m_mergeKeysStack = null;
        private string m_strCurrentAccountName = "";
        private PpProfilingMode m_currentProfilingMode = Config.DefaultProfilingMode;
        private XmlDocument m_sessionProfileXmlDoc;
        private XmlElement m_currentElem;
        private bool m_bSessionOpen = false;
        private Guid m_guid = Guid.Empty;

        private ClientProfileCreator() {}

        #region Constructors

        /// <summary>
        /// default constructor
        /// </summary>
        public ClientProfileCreator(Client client)
        {
            this.m_sessionProfileXmlDoc = null;
            this.m_currentElem = null;
            this.m_idStack = new Stack<string>();
            this.m_mergeKeysStack = new Stack<object[]>();
            this.m_client = client;
        }

        #endregion

        #region Properties

        /// <summary>
        /// gets the GUID of the PP Client that has sent commands to this profile creator
        /// </summary>
        public Guid Guid
        {
            get
            {
                return this.m_guid;
            }
        }

        #endregion

        #region Methods - public

        /// <summary>
        /// Commands are gated by session state. SEND_INFO, SEND_ITEM and SEND_LIST are refused
        /// unless a session is open, and SEND_INITSESSION is refused while one is. A refusal
        /// returns false; argument and XML failures surface as exceptions.
        /// </summary>
        public bool ProcessCommand(Client client, Command command)
        {
            try
            {
                switch (command.CommandType)
                {
                    case PpCommand.SEND_INFO:
                        return this.m_bSessionOpen ? this.RecvCmd_SendInfo(command) : false;

                    case PpCommand.SEND_ITEM:
                        return this.m_bSessionOpen ? this.RecvCmd_SendItem(command) : false;

                    case PpCommand.SEND_LIST:
                        return this.m_bSessionOpen ? this.RecvCmd_SendList(command) : false;

                    case PpCommand.SEND_INITSESSION:
                        if (!m_bSessionOpen)
                            m_bSessionOpen = true;
                        else
                            return false;
                        return this.RecvCmd_SendInitSession(command);

                    case PpCommand.SEND_SESSION_END:
                        if (!this.m_bSessionOpen)
                            return false;
                        // The flag is cleared before the end handler runs, so the session counts
                        // as closed even if ending fails, and a new SEND_INITSESSION is accepted.
                        this.m_bSessionOpen = false;
                        return this.RecvCmd_SendEndSession(command);

                    default:
                        return false;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Methods - private

        private bool RecvCmd_SendInitSession(Command c)
        {
            // Args[0] must be a boxed Guid, Args[1] a PpProfilingMode value and Args[2] the
            // account name. A wrong type throws InvalidCastException, which is not caught here.
            Guid guid = (Guid)c.Args[0];
            m_guid = guid;

            this.m_client.ClientInfo.GUID = m_guid;
            this.m_currentProfilingMode = (PpProfilingMode)c.Args[1];
            this.m_strCurrentAccountName = (string)c.Args[2];

            // create an empty XML Document
            this.m_sessionProfileXmlDoc = new XmlDocument();
            XmlDeclaration d = this.m_sessionProfileXmlDoc.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, null);
            this.m_sessionProfileXmlDoc.AppendChild(d);

            XmlElement root = this.m_sessionProfileXmlDoc.CreateElement("root");
            // Sources
            XmlElement sources = this.m_sessionProfileXmlDoc.CreateElement("sources");
            XmlElement client = this.m_sessionProfileXmlDoc.CreateElement("src");
            client.SetAttribute("key", m_sessionProfileXmlDoc.NamespaceURI, "1");
            client.SetAttribute("ver", m_sessionProfileXmlDoc.NamespaceURI, "1");

            // a new xml document is created with one parent node (content root)
            XmlElement contentroot = this.m_sessionProfileXmlDoc.CreateElement("list");
            contentroot.SetAttribute("id", CONTENT_ROOT_NODE_ID);

            client.AppendChild(m_sessionProfileXmlDoc.CreateTextNode(guid.ToString()));
            sources.AppendChild(client);
            root.AppendChild(sources);
            root.AppendChild(contentroot);
            this.m_sessionProfileXmlDoc.AppendChild(root);

            // CreateXmlNode pushes each new node's path as it makes that node current, so the top
            // of m_idStack tracks the path of m_currentElem. The content root's path is just
            // "profile".
            this.m_currentElem = contentroot;  // current node is the root node

            // the content root is the only open node of a new session
            this.m_idStack.Clear();
            this.m_idStack.Push(CONTENT_ROOT_NODE_ID);

            // the mergeKeys stack always has at least one stack element "null" so we now no keys exist, but we still have to watch out for duplicate nodes in the root
            this.m_mergeKeysStack.Push(new object[] { null, new List<object[]>() });
            // A second entry is pushed because closing the content root at session end pops twice.
            // The upper entry holds the key values of the root's direct children and has no key
            // IDs. The lower entry is the set the content root itself is checked against.
            this.m_mergeKeysStack.Push(new object[] { null, new List<object[]>() });

            return true;
        }

        private bool RecvCmd_SendEndSession(Command c)
        {
            // This closes every node above the content root. The root itself is validated next,
            // and if it fails, for example because it has no child nodes, the whole document is
            // discarded.
            this.CloseOpenNodes(CONTENT_ROOT_NODE_ID);

            List<string> errorMsg = new List<string>();
            XmlNode currentNode;
            // validate & close all the nodes that are still open
            bool bNoError = this.CloseAndValidateNode(this.m_currentElem, ref errorMsg, out currentNode);
            if (!bNoError)
            {
                this.m_sessionProfileXmlDoc = null;
                m_client.AddWarning(errorMsg.ToArray());
                m_client.AddError("Deleting XML document, because root node has no child nodes.");
                return false;
            }

            // clear the mergekeys stack (everything is cleaned up now)
            m_mergeKeysStack.Clear();

            // errorMsg is shared. Messages added during a successful update are reported as
            // warnings below; those from a failed update are reported as errors.
            if (!ProfileManager.Instance.UpdateAccountProfile(new MemoryProviderProfile(this.m_strCurrentAccountName, this.m_sessionProfileXmlDoc, m_client.ClientInfo), m_client.ClientInfo, ref errorMsg, this.m_currentProfilingMode))
            {
                this.m_sessionProfileXmlDoc = null;
                m_client.AddError(errorMsg.ToArray());
                return false;
            }

            // successfull but warnings?
            if (errorMsg.Count > 0)
            {
                m_client.AddWarning(errorMsg.ToArray());
            }
            // The document reference is dropped on each returning path, so every session builds a
            // fresh one.
            this.m_sessionProfileXmlDoc = null;
            return true;
        }

        private bool RecvCmd_SendList(Command c)
        {
            // SEND_LIST takes exactly four arguments: id, sort keys, merge keys and parent path. A
            // wrong type is turned into false by the catch below.
            if (c.ArgCount != 4)
                return false;

            try
            {
                string id = (string)c.Args[0];
                string[] arrSort = (string[])c.Args[1];
                string[] arrMergeKeys = (string[])c.Args[2];
                string parent = (string)c.Args[3];

                return this.CreateXmlNodeList(id, arrSort, arrMergeKeys, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        private bool RecvCmd_SendItem(Command c)
        {
            try
            {
                string id = (string)c.Args[0];
                string parent = (string)c.Args[1];

                // Only InvalidCastException becomes false. Other exceptions propagate, including
                // an XmlException for an unknown parent.
                return this.CreateXmlNodeItem(id, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        private bool RecvCmd_SendInfo(Command c)
        {
            try
            {
                string id = (string)c.Args[0];
                string value = (string)c.Args[1];
                int mergemode = (int)c.Args[2];
                string parent = (string)c.Args[3];

                return this.CreateXmlNodeInfo(id, value, mergemode, parent);
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        #endregion

        #region Methods - private - xml manager

        /// <summary>
        /// Parent paths from the client are relative to the content root. An empty parent becomes
        /// "profile", and a parent "x" becomes "profile", then the parent separator, then "x". Sort
        /// and merge keys are trimmed and empty entries dropped, and an attribute is written only
        /// if some entry remains. The list's merge-key entry is pushed in any case, holding the
        /// trimmed array, which may be null or empty. It is popped when the list is closed.
        /// </summary>
        private bool CreateXmlNodeList(string id, string[] arrSort, string[] arrMergeKeys, string parent)
        {
            // if this node has no parent, than its parent is the content root
            parent = parent.Length == 0 ? CONTENT_ROOT_NODE_ID : CONTENT_ROOT_NODE_ID + PpProtocolCodec.SeperatorForParents + parent;

            // create the node and subnodes until we have all parent nodes available
            if (!this.CreateXmlNode("list", id, parent))
                return false;

            string strSort;
            if (arrSort != null)
            {
                arrSort = Tools.TrimAndRemoveEmptyElements(arrSort);
                if (arrSort.Length > 0)
                {
                    strSort = string.Join(PpProtocolCodec.SeperatorForList, arrSort);
                    this.m_currentElem.SetAttribute("sort", m_sessionProfileXmlDoc.NamespaceURI, strSort);
                }
            }

            string strMergeKeys;
            if (arrMergeKeys != null)
            {
                arrMergeKeys = Tools.TrimAndRemoveEmptyElements(arrMergeKeys);
                if (arrMergeKeys.Length > 0)
                {
                    strMergeKeys = string.Join(PpProtocolCodec.SeperatorForList, arrMergeKeys);
                    this.m_currentElem.SetAttribute("mergekeys", m_sessionProfileXmlDoc.NamespaceURI, strMergeKeys);
                }
            }
            // pushing the merge keys of this list is necessary, because all containing nodes must have exactly these merge keys and we have to check this 
            // if last element is popped out the stack we are sure that the list node left this scope, thus we are done with checking its children Nodes for merge keys
            this.m_mergeKeysStack.Push(new object[] { arrMergeKeys, new List<object[]>() });
            return true;
        }


        /// <summary>
        /// An invalid merge mode aborts when Config.AbortOnError is set; otherwise it is replaced
        /// by the default with a warning. An info whose id is one of the enclosing set's merge keys
        /// is forced to Config.MergeKeyMode, under the same abort rule.
        /// </summary>
        private bool CreateXmlNodeInfo(string id, string value, int mergeMode, string parent)
        {
            if (!PpConverter.IsValidMergeMode(mergeMode))
            {
                if (Config.AbortOnError)
                {
                    throw new XmlException("Invalid merge mode " + mergeMode);
                }
                mergeMode = (int)Config.DefaultMergeMode;
                m_client.AddWarning("Invalid merge mode of Info Node \"" + parent + PpProtocolCodec.SeperatorForParents + id + "\" was corrected to default merge mode " + Config.DefaultMergeMode);
            }

            // if this node has no parent, than its parent is the content root
            parent = parent.Length == 0 ? CONTENT_ROOT_NODE_ID : CONTENT_ROOT_NODE_ID + PpProtocolCodec.SeperatorForParents + parent;

            // close the open nodes up to the parent, so the merge keys below are those of the node that contains this info
            if (!this.CloseOpenNodes(parent))
                return false;

            // check merge keys of last containing item (if last containing node was a list than no merge-keys are allowed at all)
            string[] arrMergeKeys = null;
            // CloseOpenNodes has run, so m_currentElem is the parent. When the parent is not a
            // list, its own entry is lifted off to read the key IDs of the entry below it, which
            // belongs to the node containing the parent. The entry is then put back, so the stack
            // is unchanged.
            object[] arrSave = null;
            if (!this.m_currentElem.Name.Equals("list"))
                arrSave = this.m_mergeKeysStack.Pop();
            // this has to be tested separately because of the next if statement
            if (this.m_mergeKeysStack.Count > 0)
                arrMergeKeys = (string[])this.m_mergeKeysStack.Peek()[0];
            // restore popped element (because the next node needs it maybe)
            if (arrSave != null)
                this.m_mergeKeysStack.Push(arrSave);

            // so is it a merge key?
            if (arrMergeKeys != null)
            {
                // Ids are compared ordinally and case-sensitively, and only the first match
                // matters.
                foreach (string strKey in arrMergeKeys)
                    if (strKey.Equals(id))
                    {
                        // is not merge-mode merge key?
                        if (mergeMode != (int)Config.MergeKeyMode)
                        {
                            if (Config.AbortOnError)
                            {
                                String msg = "Info nodes which are merge keys must always have merge mode " + Config.MergeKeyMode;
                                m_client.AddError(msg);
                                throw new XmlException(msg);
                            }
                            this.m_client.AddWarning("Changing merge mode of key info node from " + (PpMergeMode)mergeMode + " to " + Config.MergeKeyMode);
                            mergeMode = (int)Config.MergeKeyMode;
                        }
                        break;
                    }
            }

            // create the node and subnodes until we have all parent nodes available
            if (!this.CreateXmlNode("info", id, parent))
                return false;

            // create merge mode attribute
            this.m_currentElem.SetAttribute("mergemode", m_sessionProfileXmlDoc.NamespaceURI, mergeMode.ToString());

            // create value node
            XmlElement elemValue = this.m_sessionProfileXmlDoc.CreateElement("value");
            elemValue.SetAttribute("src", m_sessionProfileXmlDoc.NamespaceURI, "1");
            this.m_currentElem.AppendChild(elemValue);

            // value cannot be empty
            XmlText txtValue = this.m_sessionProfileXmlDoc.CreateTextNode("");
            // The value element always gets a text child, left empty when value is null or empty,
            // so it never has zero children.
            elemValue.AppendChild(txtValue);

            if (value != null && !value.Equals(string.Empty))
            {
                txtValue.Value = value;
            }


            return true;
        }

        private bool CreateXmlNodeItem(string id, string parent)
        {
            // if this node has no parent, than its parent is the content root
            parent = parent.Length == 0 ? CONTENT_ROOT_NODE_ID : CONTENT_ROOT_NODE_ID + PpProtocolCodec.SeperatorForParents + parent;

            // create the node and subnodes until we have all parent nodes available
            if (!this.CreateXmlNode("item", id, parent))
                return false;

            // items can create merge key-sets for their children -> so create a new mergekeyset
            this.m_mergeKeysStack.Push(new object[] { null, new List<object[]>() });

            return true;
        }

        /// <summary>
        /// this method generates the nodes with the specified ID, TAG and placing it under the node with the specified parent ID
        /// if this is not possible because the direct parent or any parent node higher in the hierarchy is missing it returns false.
        ///
        /// this method returns true if creation was successfull, but it does not set merge modes or anything else the special 
        /// nodes (INFO) require. so THE CALLING CODE HAS TO CHECK parameters and figure out 
        /// what to do with the node last created, POSSIBLY CORRECT MISSING DATA AND ALSO CHECK IF MERGE KEYS EXIST FOR CREATED NODE!
        /// </summary>
        /// <param name="tag">"list" | "item" | "info"</param>
        /// <param name="id">value of the id attribute of the new node</param>
        /// <param name="parent">id path of the parent node</param>
        private bool CreateXmlNode(string tag, string id, string parent)
        {
            // check if parent exists, if not all nodes on the way are closed until we finally have arrived at the parent nodes hierarchy level
            if (!this.CloseOpenNodes(parent))
                return false;

            // create node (at the parent level)
            XmlElement newNode = this.m_sessionProfileXmlDoc.CreateElement(tag);

            // add an ID Attribute
            newNode.SetAttribute("id", m_sessionProfileXmlDoc.NamespaceURI, id);

            // add node
            this.m_currentElem.AppendChild(newNode);

            // memorize node for next iteration and push path to the active node on the stack (current path)
            this.m_idStack.Push(parent.Length == 0 ? id : parent + PpProtocolCodec.SeperatorForParents + id);

            // The new node becomes current, and its path (parent path, separator, id) is now on
            // top of m_idStack. Later commands name it as their parent by this path.
            this.m_currentElem = newNode;

            return true;
        }

        /// <summary>
        /// this method takes a parent ID path and closes all open nodes (especially the active node)
        /// until the node with this path is the active node. every closed node is validated.
        /// if the path is not empty and cannot be found, an XmlException is thrown.
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        private bool CloseOpenNodes(string parent)
        {
            // id keeps the last path peeked, so the test after the loop also holds when the stack
            // runs empty without a match.
            string id = string.Empty;
            while (m_idStack.Count > 0)
            {
                if (parent.Equals(id = this.m_idStack.Peek()))         // is this nodes id part of the parent node path
                    break;

                // validate node (sum of child node occurences == cardinality), merge-keys OK, 
                List<string> errorMsg = new List<string>();
                XmlNode currentNode;
                bool bNoError = this.CloseAndValidateNode(this.m_currentElem, ref errorMsg, out currentNode);
                if (!bNoError)
                {
                    // On failure the node has been removed, and the node handed back by validation
                    // becomes current before the path is popped.
                    this.m_currentElem = (XmlElement)currentNode;
                    if (Config.AbortOnError)
                    {
                        m_client.AddError(errorMsg.ToArray());
                        throw new XmlException();
                    }
                    // else
                    m_client.AddWarning(errorMsg.ToArray());
                }
                else
                    this.m_currentElem = (XmlElement)this.m_currentElem.ParentNode;					// close node

                this.m_idStack.Pop();
            }

            // A path that is never matched ends here, after every open node has been closed and
            // validated, the content root included. An empty parent with an empty stack passes.
            if (!parent.Equals(id) && parent.Length != 0)
            {
                throw new XmlException("Specified parent \"" + parent + "\" not found.");
            }
            // Only true is ever returned; a missing parent is reported by the exception above.
            return true;
        }


        /// <summary>
        /// this method checks the validity of a node and his children. if anything is corrupt or missing,
        /// the node will be deleted.
        ///
        /// it also POPS the last merge key set and is called when the last node was closed. so either pop to
        /// the last parent node when this is a node of unchecked/closed (valid) child or pop when in xmlmanager and closing the doc 
        ///
        /// returns true, if there was no error "creating" the xml document
        /// if false there are error entries in the parameter "list".
        /// </summary>
        /// <param name="errorMsg"></param>
        private bool CloseAndValidateNode(XmlNode xmlNode, ref List<String> errorMsg, out XmlNode currentNode)
        {
            // Each open list or item owns the top merge-key entry, the one its children are
            // checked against, so that entry is popped first. The next pop then yields the entry
            // of the set this node belongs to.
            currentNode = xmlNode;

            // an item node or a list node
            if (xmlNode.Name.Equals("list") || xmlNode.Name.Equals("item"))
                m_mergeKeysStack.Pop();

            // # node name is correct?
            if (!xmlNode.Name.Equals("list") && !xmlNode.Name.Equals("item") && !xmlNode.Name.Equals("info") && !xmlNode.Name.Equals("value"))
            {
                currentNode = XmlTools.RemoveNode(xmlNode);
                errorMsg.Add("Invalid Node tag \"" + xmlNode.Name + "\". Removing node: " + xmlNode.OuterXml);
                return false;
            }

            // # contains at least one child node (e.g. empty list? nah)
            if (xmlNode.Name != "value" && !xmlNode.HasChildNodes)
            {
                // Value nodes are exempt from this check. An info node from CreateXmlNodeInfo
                // always has a value child and passes.
                currentNode = XmlTools.RemoveNode(xmlNode);
                errorMsg.Add(xmlNode.Name + " node must have at least one child node. Removing node: " + xmlNode.OuterXml);
                return false;
            }

            // Only the placement of items is checked here; an item whose parent is not a list is
            // removed.
            if (xmlNode.Name.Equals("item") && !xmlNode.ParentNode.Name.Equals("list"))		// item nodes must be elements of list nodes
            {
                errorMsg.Add("Item Node's parent must be a list node: " + xmlNode.OuterXml);
                currentNode = XmlTools.RemoveNode(xmlNode);
                return false;
            }

            // --------------------------------------------
            // analyze merge keys

            // currrent merge keys
            string[] arrMergeKeyValues = null;

            // this nodes merge keys
            object[] arrMergeKeysValues = this.m_mergeKeysStack.Pop();
            // Each failing return below pushes this entry back. So a call removes exactly one
            // entry for a list or item, the one pushed when that node was opened, and none for
            // other nodes.
            string[] arrMergeKeyIDs = (string[])arrMergeKeysValues[0];
            List<object[]> arrKeyValuesOfList = (List<object[]>)arrMergeKeysValues[1];

            // get node's merge key values
            arrMergeKeyValues = XmlTools.GetMergeKeyValues(xmlNode, arrMergeKeyIDs, false);
            if (arrMergeKeyValues == null)
            {
                errorMsg.Add(xmlNode.Name + " node misses merge keys. Removing node: " + xmlNode.OuterXml);
                currentNode = XmlTools.RemoveNode(xmlNode);
                this.m_mergeKeysStack.Push(new object[] { arrMergeKeyIDs, arrKeyValuesOfList }); // revert pop
                return false;
            }

            // check for duplicate nodes and null nodes (missing)
            if (arrKeyValuesOfList.Count > 0)
            {
                // The key values of every earlier sibling that passed are compared with this
                // node's, and a match counts as a duplicate.
                for (int i = 0; i < arrKeyValuesOfList.Count; i++)
                {
                    if (Tools.IsEqual((string[])arrKeyValuesOfList[i], arrMergeKeyValues, false))     // check for duplicates
                    {
                        if (Config.MergeDuplicateKeys)
                        {
                            if (arrMergeKeyIDs != null)
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", arrMergeKeyIDs) + "] found. Merging " + xmlNode.Name + " nodes: " + currentNode.OuterXml);
                            else
                                errorMsg.Add("Duplicate item nodes found (No merge keys were specified). Merging " + xmlNode.Name + " nodes: " + currentNode.OuterXml);

                            // Entry i is taken to belong to ChildNodes[i]. Each child that passes
                            // validation adds one entry in document order, and each child that
                            // fails is removed without adding one.
                            XmlNode mergingNode = xmlNode.ParentNode.ChildNodes[i];
                            Dictionary<Guid, String> sources = new Dictionary<Guid, String>(1);
                            // The merged result is attributed to this client's Guid with source
                            // key "1", the key given to the src element at session start.
                            sources.Add(Guid, "1");
                            ProfileMerger.AddNodes(xmlNode, ref mergingNode, ref sources, ref errorMsg);
                            // The earlier sibling is replaced by the merged node, and the
                            // duplicate itself is removed below in both branches.
                            xmlNode.ParentNode.ReplaceChild(mergingNode, xmlNode.ParentNode.ChildNodes[i]);
                        }
                        else
                        {
                            if (arrMergeKeyIDs != null)
                                errorMsg.Add("Duplicate merge keys [" + String.Join("; ", arrMergeKeyIDs) + "] found. Deleting " + xmlNode.Name + " nodes: " + currentNode.OuterXml);
                            else
                                errorMsg.Add("Duplicate " + xmlNode.Name + " nodes found (No merge keys were specified). Deleting " + xmlNode.Name + " node: " + currentNode.OuterXml);
                        }
                        // Both branches return false. With Config.AbortOnError set, even a merged
                        // duplicate makes CloseOpenNodes throw; otherwise the messages become
                        // warnings.
                        currentNode = XmlTools.RemoveNode(xmlNode);
                        this.m_mergeKeysStack.Push(new object[] { arrMergeKeyIDs, arrKeyValuesOfList });
                        return false;
                    }
                }
            }

            // Only a node that passes adds its key values, giving one entry per surviving child.
            arrKeyValuesOfList.Add(arrMergeKeyValues);
            this.m_mergeKeysStack.Push(new object[] { arrMergeKeyIDs, arrKeyValuesOfList });
            return true;
        }

        #endregion
    }

}
