/*
 * Builds lists of API documentation entries and writes them out as one XML file. Entries come
 * either from a file shaped as doc/assembly/name plus members/member, or from a directory tree of
 * "xanx" reference pages whose syntax namespace matches a given assembly. XANXSenseEntryList holds
 * the entries, the assembly name and a loaded flag. Its load methods append to the list, and
 * SaveToXML writes the result only after a load has added something. XANXSenseEntry reads one
 * member, either straight from a member node or from a xanx page through two XSLT transforms, and
 * writes itself back as a member element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace XANXSenseInternals
{
    //A list of items plus an Assembly name
    public class XANXSenseEntryList
    {
        /// <summary>
        /// Entries are kept in load order and written in that order; the load methods never empty
        /// the list, so repeated calls accumulate until Clear.
        /// </summary>
        private LinkedList<XANXSenseEntry> m_lEntries;
        /// <summary>
        /// Set only by LoadFromIntellisenseXML, and only when the file has an assembly/name node;
        /// otherwise the earlier value (or null) is kept.
        /// </summary>
        private string m_szAssemblyName;
        /// <summary>
        /// Gates SaveToXML: true once some load has left entries in the list, false again after
        /// Clear.
        /// </summary>
        private bool m_fLoaded;

        public XANXSenseEntryList()
        {
            m_lEntries = new LinkedList<XANXSenseEntry>();
            m_fLoaded = false;
        }

        /// <summary>
        /// Returns false when the file is not well-formed XML or yields no new entries; other load
        /// failures, such as a missing file, are not caught here and propagate. Example: with 3
        /// entries already held and 2 named members in the file, the count goes from 3 to 5 and the
        /// method returns true.
        /// </summary>
        public bool LoadFromIntellisenseXML(string fullpath)
        {
            //Load the document
            XmlDocument theDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            theDoc.XmlResolver = null;
            
            //Do so safely
            try
            {
                theDoc.Load(fullpath);
            }
            catch (XmlException )
            {
                return false;
            }

            //Get the assembly name
            XmlNode assemblyNode = theDoc.SelectSingleNode("//assembly/name");
            if ( assemblyNode != null )
            {
                m_szAssemblyName = assemblyNode.InnerText;
            }

            //Get all the entries also
            int nEntriesBefore = m_lEntries.Count;
            XmlNodeList memberNodeList = theDoc.SelectNodes("//members/member");
            foreach ( XmlNode memberNode in memberNodeList )
            {
                XANXSenseEntry theEntry = new XANXSenseEntry();
                // Members without a name attribute are rejected by LoadFromIntellisense and left
                // out.
                if ( theEntry.LoadFromIntellisense(memberNode) )
                {
                    m_lEntries.AddLast(theEntry);
                }
            }

            if (m_lEntries.Count > nEntriesBefore)
            {
                m_fLoaded = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns true, even when no matching file is found. Files are checked by parsing
        /// each one, so a malformed .xml under the root makes the XmlDocument load throw out of
        /// this method. The loaded flag is set whenever the list is non-empty, which includes
        /// entries from earlier calls.
        /// </summary>
        public bool LoadFromRefDocs(string refDocRootPath, 
            string assemblyToMatch,
            XslCompiledTransform xct,
            XslCompiledTransform entitiesList)
        {
            //Get a list of files that might work
            List<string> filesToLoadFrom = new List<string>();
            ScanDirectoryForRef(refDocRootPath, ref filesToLoadFrom, assemblyToMatch);

            //Load each XML doc
            foreach (string thefileToLoadFrom in filesToLoadFrom)
            {
                XANXSenseEntry theEntry = new XANXSenseEntry();
                if (theEntry.LoadFromXANX(thefileToLoadFrom, xct, entitiesList))
                {
                    m_lEntries.AddLast(theEntry);
                }
            }

            if (m_lEntries.Count > 0)
            {
                m_fLoaded = true;
            }
            return true;
        }

        /// <summary>
        /// Depth-first: subdirectories are scanned before the files of this directory, so deeper
        /// pages come earlier in the list. A root that does not exist yields no files.
        /// </summary>
        private void ScanDirectoryForRef(string refDir, ref List<string> list, string assemblyToMatch)
        {
            if (!System.IO.Directory.Exists(refDir))
            {
                return; //Nothing more to do
            }

            string[] LocalIncludeDirectories = System.IO.Directory.GetDirectories(refDir);

            foreach (string dirStr in LocalIncludeDirectories)
            {
                ScanDirectoryForRef(dirStr, ref list, assemblyToMatch);
            }

            string[] XMLIncludeFiles = System.IO.Directory.GetFiles(refDir, "*.xml");
            foreach (string szFileName in XMLIncludeFiles)
            {
                //Validate the XML file
                if (ValidToAdd(szFileName, assemblyToMatch))
                {
                    list.Add (szFileName);
                }
            }
        }

        /// <summary>
        /// Parses the whole file just to read one attribute; the same file is parsed again later by
        /// LoadFromXANX.
        /// </summary>
        private bool ValidToAdd(string fileToCheck, string assemblyToMatch)
        {
            //Load the document
            XmlDocument theDoc = new XmlDocument();
            theDoc.XmlResolver = null;
            
            theDoc.Load(fileToCheck);

            //Get the namespace field
            XmlNode namespaceNode = theDoc.SelectSingleNode("xanx/syntax/@namespace");
            // Only documents whose xanx/syntax element names the assembly to match in its
            // namespace attribute are taken as reference pages.
            if (namespaceNode == null || namespaceNode.Value != assemblyToMatch)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the entries and the loaded flag are reset; the assembly name from an earlier load
        /// survives.
        /// </summary>
        public void Clear()
        {
            m_lEntries.Clear();
            m_fLoaded = false;
        }

        /// <summary>
        /// Returns false only when no load has succeeded since construction or the last Clear. If
        /// the target already exists and is read-only, nothing is written.
        /// </summary>
        public bool SaveToXML(string fullpath)
        {
            if (!m_fLoaded)
                return false;

            if (System.IO.File.Exists(fullpath) &&
            (System.IO.File.GetAttributes(fullpath) & System.IO.FileAttributes.ReadOnly) != 0)
            {
                //Trying to overwrite a readonly entry
             }
             else
             {
                //Otherwise create a new entry
                XmlTextWriter xtwOut = new XmlTextWriter(fullpath, null);
                // XmlTextWriter with a null encoding writes UTF-8; the declaration is emitted by
                // hand as a processing instruction.
                xtwOut.Formatting = Formatting.Indented;
                xtwOut.WriteProcessingInstruction("xml", "version=\"1.0\"");
                xtwOut.WriteStartElement("doc");
                
                //Write the doc name
                xtwOut.WriteStartElement("assembly");
                // The doc/assembly/name and members/member layout matches what
                // LoadFromIntellisenseXML reads, so a saved file can be loaded back.
                xtwOut.WriteElementString("name", m_szAssemblyName);
                xtwOut.WriteEndElement();

                //write the members
                xtwOut.WriteStartElement("members");

                //Write the elements
                foreach (XANXSenseEntry entry in m_lEntries)
                {
                    entry.WriteElementXML(xtwOut);
                }

                // The first end closes members, the second closes doc.
                xtwOut.WriteEndElement();
                xtwOut.WriteEndElement();

                xtwOut.Close();
            }

            return true;
        }
    };
    
    //An individual intellisense definition
    public class XANXSenseEntry
    {
        /// <summary>
        /// The member id; also used by StripMarkup to expand myname elements, so it must be set
        /// before any markup is stripped.
        /// </summary>
        private string m_szFullTypeName;
        private string m_szSummaryText;
        /// <summary>
        /// Keyed by parameter name; when a name repeats, the first description is kept.
        /// </summary>
        private Dictionary<string, string> m_diParamDescriptions;
        private string m_szReturnsText;

        /// <summary>
        /// Fields start as empty strings so the Length checks in WriteElementXML never meet null.
        /// </summary>
        public XANXSenseEntry()
        {
            m_szReturnsText = "";
            m_szFullTypeName = "";
            m_szSummaryText = "";
            m_diParamDescriptions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Works in two passes. idTransform runs over the page, its output is parsed and topic/id
        /// gives the member name; without an id the method returns false. The raw page is then
        /// loaded again to read the abstract, the return text and the parameters, each flattened to
        /// plain text by StripMarkup.
        /// </summary>
        public bool LoadFromXANX (string inputDocXML, XslCompiledTransform idTransform, XslCompiledTransform entitiesList)
        {
            if (!System.IO.File.Exists (inputDocXML))
            {
                return false;
            }

            //This is the document with all the good stuff in it, but also tons of formatting codes
            StringWriter sw = new StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);
            idTransform.Transform(inputDocXML, xtw);
            xtw.Close();

            XmlDocument theIdDocument = new XmlDocument();
            theIdDocument.XmlResolver = null;
            // The transform output must be a well-formed document, or LoadXml throws.
            theIdDocument.LoadXml(sw.ToString());

            //Get the syntax name/ Id
            XmlNode idNode = theIdDocument.SelectSingleNode("topic/id");
            if (idNode != null)
            {
                m_szFullTypeName = idNode.InnerText;
            }
            else
            {
                return false;
            }

            //Ok now using the inputDocXML, do the rest of the manipulation
            XmlDocument theSubDocument = new XmlDocument();
            theSubDocument.XmlResolver = null;
            theSubDocument.Load(inputDocXML);

            //Get the abstract
            XmlNode abstractNode = theSubDocument.SelectSingleNode("xanx/abstract");
            if (abstractNode != null)
            {
                StripMarkup(abstractNode, theSubDocument, entitiesList);
                m_szSummaryText = abstractNode.InnerText;
            }

            //Get the return node from the syntaxes
            XmlNode returnNode = theSubDocument.SelectSingleNode ("xanx/syntax//return");
            if (returnNode != null)
            {
                StripMarkup(returnNode, theSubDocument, entitiesList);
                m_szReturnsText = returnNode.InnerText;
            }

            //Ok now get all the parameter nodes
            XmlNodeList paramNodeList = theSubDocument.SelectNodes ("xanx/syntax//m");
            foreach (XmlNode theNode in paramNodeList)
            {
                XmlAttribute nameAttribute = theNode.Attributes["name"];
                if (nameAttribute != null)
                {
                    String szName = nameAttribute.Value;

                    //Remove all the memeber tags
                    StripMarkup(theNode, theSubDocument, entitiesList);

                    //Now add it
                    if (!m_diParamDescriptions.ContainsKey(szName))
                    {
                        m_diParamDescriptions.Add(szName, theNode.InnerText);
                    }
                }
            }
            return true;
        }

        //recursively walk through the nodes
        private void StripMarkup (XmlNode nodeWithInnerText, XmlDocument doc, XslCompiledTransform entitiesList)
        {
            bool fRecurse = true;

            while (fRecurse)
            {
                fRecurse = false;

                foreach(XmlNode theSubNode in nodeWithInnerText.ChildNodes)
                {
                    if (theSubNode is XmlText)
                    { 
                    }
                    else if (theSubNode is XmlElement)
                    {
                        StripMarkup(theSubNode, doc, entitiesList);

                        //Add the inner data
                        string replacementText = theSubNode.InnerText;

                        //Add content from attributes too
                        if (theSubNode.Name == "a")
                        {
                            // An empty link element gets its text from its "a" attribute, passed
                            // through StripLink.
                            if (theSubNode.InnerText.Length < 1)
                            {
                                XmlAttribute theRefAttribute = theSubNode.Attributes["a"];
                                if (theRefAttribute != null)
                                {
                                    replacementText = replacementText.Insert(0, StripLink(theRefAttribute.Value));
                                }
                            }
                        }
                        else if (theSubNode.Name == "true")
                        {
                            replacementText = replacementText.Insert(0,"true");
                        }
                        else if (theSubNode.Name == "false")
                        {
                            replacementText = replacementText.Insert(0, "false");
                        }
                        else if (theSubNode.Name == "myname")
                        {
                            // Example: "M:Ns.Type.#ctor" becomes "Ns.Type.#ctor" after StripLink
                            // and "Ns.Type" after the replace.
                            string szOwnName = StripLink(m_szFullTypeName);
                            szOwnName = szOwnName.Replace(".#ctor","");
                            replacementText = replacementText.Insert(0,szOwnName);
                        }

                        //Ok, get all the text from the node
                        StringWriter theStringWriter = new StringWriter();
                        XmlTextWriter theXTW = new XmlTextWriter(theStringWriter);
                        // entitiesList is applied to the element itself; its output is used only
                        // when the element has no text of its own.
                        entitiesList.Transform(theSubNode, theXTW);
                        theXTW.Close();
                        
                        //Add in all the stuff for output entities 
                        if ((theStringWriter.ToString().Length > 0) && (theSubNode.InnerText.Length < 1))
                        {
                            replacementText = replacementText.Insert(0, theStringWriter.ToString());
                        }
                        nodeWithInnerText.ReplaceChild(doc.CreateTextNode(replacementText), theSubNode);
                        fRecurse = true;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the text after the first colon and drops one leading dot. Example: "T:Ns.Type"
        /// gives "Ns.Type". With no colon, IndexOf returns -1, so Substring(0) keeps the whole
        /// string.
        /// </summary>
        public string StripLink (string linkName)
        {
            string returnVal = linkName.Substring(linkName.IndexOf(':')+1);
            if (returnVal.StartsWith("."))
            {
                returnVal = returnVal.Substring(1);
            }
                
            return returnVal;
        }

        /// <summary>
        /// Returns false only when the node has no name attribute. Summary, param and returns are
        /// read from direct children only, and their InnerText flattens any nested markup without
        /// substitution.
        /// </summary>
        public bool LoadFromIntellisense (XmlNode memberNode)
        {
            //Get the type name
            XmlAttribute idAttribute = memberNode.Attributes["name"];
            if (idAttribute != null)
            {
                m_szFullTypeName = idAttribute.Value;
            }
            else
            {
                return false;
            }

            //Get the summary
            XmlNode summaryNode = memberNode.SelectSingleNode("summary");
            if (summaryNode != null)
            {
                m_szSummaryText = summaryNode.InnerText;
            }
            
            XmlNodeList paramList = memberNode.SelectNodes ("param");
            foreach (XmlNode theNode in paramList)
            {
                String szText = theNode.InnerText;
                String szName;

                XmlAttribute nameAttribute = theNode.Attributes["name"];
                if (nameAttribute != null)
                {
                    szName = nameAttribute.Value;
                }
                else
                {
                    //If you didn't getthe name, don't add the entry
                    continue;
                }

                if (!m_diParamDescriptions.ContainsKey(szName))
                {
                    m_diParamDescriptions.Add(szName, szText);
                }
            }

            //Get the return node
            XmlNode returnNode = memberNode.SelectSingleNode ("returns");
            if (returnNode != null)
            {
                m_szReturnsText = returnNode.InnerText;
            }
            return true;
        }

        /// <summary>
        /// The caller must already have an open element to hold this one, as SaveToXML does with
        /// members. Empty summary and returns are omitted, but every parameter is written, as an
        /// empty element when it has no description.
        /// </summary>
        public void WriteElementXML (XmlTextWriter xtwOut)
        {
            //Write the beginning
            xtwOut.WriteStartElement ("member");
            xtwOut.WriteAttributeString ("name", m_szFullTypeName);
            
            //write the summary if it's there
            if (m_szSummaryText.Length > 0)
            {
                xtwOut.WriteElementString ("summary", m_szSummaryText);
            }

            //Write all the params
            foreach (string paramKey in m_diParamDescriptions.Keys)
            {
                xtwOut.WriteStartElement ("param");

                xtwOut.WriteAttributeString ("name", paramKey);

                string szDescription = m_diParamDescriptions[paramKey];
                if (szDescription.Length > 0)
                {
                    xtwOut.WriteString (szDescription);
                }

                xtwOut.WriteEndElement();
            }

            //Write the return node
            if (m_szReturnsText.Length > 0)
            {
                xtwOut.WriteElementString ("returns", m_szReturnsText);
            }

            //Write the end of the member
            xtwOut.WriteEndElement();
        }
    };
}
