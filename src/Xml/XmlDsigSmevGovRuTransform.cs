/*
 * Normalizes XML into a UTF-8 stream. The input is copied into a private XmlDocument, and element
 * namespaces are renamed to sequential ns1, ns2 prefixes. Original prefix declarations are
 * replaced, attributes are reordered, and comments, processing instructions, declarations and
 * space-only text are removed. LoadInput must run before GetOutput, which hands each top-level
 * node to the recursive ProcessNode with one shared prefix counter. The namespace maps are copied
 * for each child.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace Briraria.Carma.Cryptography.Xml
{
	public class XmlDsigSmevGovRuTransform : CarmaTransform
	{
		#region Constructors

		public XmlDsigSmevGovRuTransform()
		{
			this._inputTypes = new Type[]
			{
				typeof(Stream), typeof(XmlDocument), typeof(XmlNodeList)
			};
			this._outputTypes = new Type[]
			{
				typeof(Stream)
			};
			base.Algorithm = "urn://smev-gov-ru/xmldsig/transform";
		}

		#endregion

		#region Methods

		/// <summary>
		/// Inner XML is ignored; the transform reads no parameters from it.
		/// </summary>
		public override void LoadInnerXml(XmlNodeList nodeList)
		{
			
		}

		protected override XmlNodeList GetInnerXml(XmlNamespaceManager namespaceManager)
		{
			return null;
		}

		public override void LoadInput(object obj)
		{
			// Uses the resolver set on the base transform if there is one, otherwise a secure
			// resolver scoped to BaseURI; only the Stream branch applies it.
			XmlResolver xmlResolver = base.ResolverSet ? base.m_xmlResolver : new XmlSecureResolver(new XmlUrlResolver(), base.BaseURI);
			// Each call starts a fresh private document, so GetOutput later edits only this copy
			// and never the caller's nodes.
			this.document = new XmlDocument();
			if (obj is XmlDocument)
			{
				this.document.Load(new XmlNodeReader(obj as XmlDocument));
				this._targetParentNode = this.document;
				return;
			}
			if (obj is XmlNodeList)
			{
				// A document needs a single root, so list nodes are deep-imported under a
				// synthetic root; making that root the output parent writes only the imported
				// nodes, not the wrapper.
				XmlNode rootElement = this.document.CreateElement("root");
				this.document.AppendChild(rootElement);
				foreach (XmlNode node in (obj as XmlNodeList))
				{
					XmlNode importedNode = this.document.ImportNode(node, true);
					rootElement.AppendChild(importedNode);
				}
				this._targetParentNode = rootElement;
				return;
			}
			if (obj is Stream)
			{
				Stream inputStream = obj as Stream;
				XmlReaderSettings settings = new XmlReaderSettings
				{
					XmlResolver = xmlResolver
				};
				this.document.Load(XmlReader.Create(inputStream, settings, base.BaseURI));
				this._targetParentNode = this.document;
				return;
			}
			throw new ArgumentException("Cryptography_Xml_TransformIncorrectInputType", "type");
		}

		public override object GetOutput()
		{
			return this.GetOutput(typeof(MemoryStream));
		}

		public override object GetOutput(Type type)
		{
			// Only Stream or a subclass is accepted, but the object returned is always a
			// MemoryStream.
			if (type != typeof(Stream) && !type.IsSubclassOf(typeof(Stream)))
			{
				throw new ArgumentException("Cryptography_Xml_TransformIncorrectInputType", "type");
			}
			// Node kinds dropped from output: top-level ones are skipped here, nested ones are
			// queued for removal by ProcessNode.
			List<XmlNodeType> excludedNodeTypes = new List<XmlNodeType>
			{
				XmlNodeType.XmlDeclaration,
				XmlNodeType.Comment,
				XmlNodeType.ProcessingInstruction,
				XmlNodeType.Whitespace
			};
			// The counter is shared by every top-level node, so numbering continues across
			// siblings, e.g. ns1 and ns2 in the first and ns3 in the next.
			int nsCounter = 1;

			StringWriter stringWriter = new StringWriter();
			XmlTextWriterEx writer = new XmlTextWriterEx(stringWriter);
			// Requires LoadInput first; otherwise the target parent is null and this throws
			// NullReferenceException.
			foreach (XmlNode node in this._targetParentNode.ChildNodes)
			{
				//Пробелы удаялем только для очевидного листа
				if (!excludedNodeTypes.Exists(p => p == node.NodeType))
				{
					List<XmlNode> remNodeList = new List<XmlNode>();
					Dictionary<string, string> currentNsDictionary = new Dictionary<string, string>();
					Dictionary<string, string> nsOldNsDictionary = new Dictionary<string, string>();
					ProcessNode(node, currentNsDictionary, nsOldNsDictionary, excludedNodeTypes, remNodeList, ref nsCounter);
					//Проход по списку для удаления лишних элементов
					foreach (XmlNode nodeRem in remNodeList)
					{
						// Removal waits until recursion ends because ProcessNode enumerates the
						// live ChildNodes lists, which deleting nodes mid-walk would shift.
						nodeRem.ParentNode.RemoveChild(nodeRem);
					}
					node?.WriteTo(writer);
				}
			}

			// UTF-8 without a byte order mark, so the stream starts directly with markup.
			UTF8Encoding enc = new UTF8Encoding(false);
			return new MemoryStream(enc.GetBytes(stringWriter.ToString()));
		}

		/// <summary>
		/// Rewrites one node in place, then recurses into its children. Excluded kinds and
		/// space-only text are queued for removal; other non-elements are left as they are. For
		/// each element, the namespace gets an nsN prefix, reused if an ancestor already assigned
		/// one for that URI.
		/// </summary>
		private void ProcessNode(XmlNode node, Dictionary<string, string> currentNsDictionary, Dictionary<string, string> nsOldNsDictionary, List<XmlNodeType> excludedNodeTypes, List<XmlNode> remNodeList, ref int nsCounter)
		{
			// Only spaces are trimmed, so text holding tabs or line breaks is kept; Whitespace
			// nodes are caught by the excluded list instead.
			if (excludedNodeTypes.Exists(p => p == node.NodeType)||(node.NodeType==XmlNodeType.Text&& string.IsNullOrEmpty(node.Value.Trim(' '))))
			{
				//Отбор пробелов и т.д. (в 2м варианте только для листа)
				remNodeList.Add(node);
				return;
			}
			if (node.NodeType!=XmlNodeType.Element)
			{
				return;
			}
			//Назначение нового если нет
			string existingPrefix=LookupKey(currentNsDictionary, node.NamespaceURI);
			// Example: the first element in urn:a with counter 1 gets ns1 and an xmlns:ns1
			// declaration; a descendant in urn:a finds ns1 in the inherited map and adds nothing.
			if (string.IsNullOrEmpty(existingPrefix) || !existingPrefix.StartsWith("ns"))
			{
				string newPrefix = $"ns{nsCounter}";
				currentNsDictionary.Add(newPrefix, node.NamespaceURI);
				if (!string.IsNullOrEmpty(existingPrefix))
				{
					//Здесь все намеспейсы, так как более глубокие могут их переопределить
					nsOldNsDictionary.Add(existingPrefix, node.NamespaceURI);
				}
				(node as XmlElement).SetAttribute($"xmlns:{newPrefix}", node.NamespaceURI);
				nsCounter++;
			}
			node.Prefix = LookupKey(currentNsDictionary, node.NamespaceURI);
			if (node.Attributes!=null)
			{
				List<XmlAttribute> attributes = node.Attributes.Cast<XmlAttribute>().ToList();
				//Удаляем/добавляем откоректированные
				List<XmlAttribute> remAtts = new List<XmlAttribute>();
				List<XmlAttribute> addAtts = new List<XmlAttribute>();
				//Перемещаем атрибуты намспейсов в начало
				foreach (XmlAttribute newFirstAtt in node.Attributes.Cast<XmlAttribute>().ToList().Where(p => p.Name.StartsWith("xmlns")).OrderByDescending(p => p.Value).ToList())
				{
					node.Attributes.Remove(newFirstAtt);
					node.Attributes.Prepend(newFirstAtt);
				}
				attributes = node.Attributes.Cast<XmlAttribute>().ToList();
				foreach (XmlAttribute attr in attributes.Where(p => p.Name.StartsWith("xmlns")))
				{
					string ns = attr.Value;
					string nsOld = attr.LocalName;
					string nsNew = LookupKey(currentNsDictionary, ns);
					// A declaration whose URI has no nsN yet is re-declared only if some attribute
					// of this element uses that URI, and those attributes are recreated under the
					// new prefix.
					if (string.IsNullOrEmpty(nsNew))
					{
						//Провряем были ли атрибуты с указанием данного неймспейса - если да, корректируем таки
						List<XmlAttribute> chkAttrs = ((node as XmlElement).Attributes.Cast<XmlAttribute>().ToList()).Where(p => p.NamespaceURI == ns).ToList();
						if (chkAttrs.Count>0)//Если ссылки на его атрибуты есть
						{
							nsNew = $"ns{nsCounter}";
							currentNsDictionary.Add(nsNew, ns);
							if (!string.IsNullOrEmpty(nsOld))
							{
								//Здесь все намеспейсы, так как более глубокие могут их переопределить
								nsOldNsDictionary[nsOld] = ns;
							}
							nsCounter++;
							XmlAttribute newAttr = node.OwnerDocument.CreateAttribute($"xmlns:{nsNew}");
							newAttr.Value = ns;
							addAtts.Add(newAttr);
							//Снимаем с низходящих, так как уже тут обработали
							remAtts.AddRange(chkAttrs);
							foreach (XmlAttribute chkAttr in chkAttrs)
							{
								XmlAttribute newAttr2 = node.OwnerDocument.CreateAttribute(nsNew, chkAttr.LocalName, ns);
								newAttr2.Value = chkAttr.Value;
								addAtts.Add(newAttr2);
							}
						}
					}
					// Declarations are dropped unless their prefix already equals the assigned
					// nsN, and a replaced prefix is remembered in the old-prefix map.
					if (nsOld!=nsNew||string.IsNullOrEmpty(nsNew))
					{
						//Отбор удаления дефолтных см. также выше, т.е. при переопределении дефолтного ниже в 1м случае
						if (!string.IsNullOrEmpty(nsOld) && !nsOldNsDictionary.ContainsKey(nsOld))
						{
							//Здесь все намеспейсы, так как более глубокие могут их переопределить
							nsOldNsDictionary.Add(nsOld, ns);
						}
						remAtts.Add(attr);
					}
				}
				//Корректировка атрибутов по префиксам
				foreach (XmlAttribute attr in attributes.Where(p=>!p.Name.StartsWith("xmlns")))
				{
					// Prefixed attributes other than xml:* move onto the nsN prefix for their
					// namespace, declaring a new one if needed; unprefixed attributes stay in no
					// namespace.
					if (!string.IsNullOrEmpty(attr.Prefix) && attr.Prefix != "xml")
					{
						string ns = attr.NamespaceURI;
						string prefNew = LookupKey(currentNsDictionary, ns);
						if (string.IsNullOrEmpty(prefNew))
						{
							prefNew = $"ns{nsCounter}";
							currentNsDictionary.Add(prefNew, ns);
							(node as XmlElement).SetAttribute($"xmlns:{prefNew}", ns);
							nsCounter++;
						}
						remAtts.Add(attr);
						XmlAttribute newAttr = node.OwnerDocument.CreateAttribute(prefNew, attr.LocalName, currentNsDictionary[prefNew]);
						newAttr.Value = attr.Value;
						addAtts.Add(newAttr);
					}
				}
				foreach (XmlAttribute attr in remAtts)
				{
					node.Attributes.Remove(attr);
				}
				foreach (XmlAttribute attr in addAtts)
				{
					node.Attributes.Append(attr);
				}
				attributes = node.Attributes.Cast<XmlAttribute>().ToList();
				//Последний в списке неймспейсов - неймспейс элемента, не трогать
				XmlAttribute elementNs = attributes.Find(p => p.LocalName == node.Prefix);
				//Сортировка attributes по порядку (неймспейсы вначале) + каждый тип нейм в алфавитном порядке (тип сортировка по полному имени, для неймспейсов также по значению, в алфавитном порядке)
				List<XmlAttribute> namespaceOtherAtts = attributes.Where(p => p.Name.StartsWith("xmlns")&&p!=elementNs).OrderBy(p => p.Value).ToList();
				List<XmlAttribute> attributesWithPrefix = attributes.Where(p => !p.Name.StartsWith("xmlns") && p.Name.Contains(":")).OrderBy(p => p.NamespaceURI).ToList();
				List<XmlAttribute> attributesWithoutPrefix = attributes.Where(p => !p.Name.StartsWith("xmlns") && !p.Name.Contains(":")).ToList();
				//Алфавитная сортировка
				attributesWithoutPrefix.Sort((x, y) =>
				{
					string s1 = x.Name;
					string s2 = y.Name;
					int n1 = s1.Length;
					int n2 = s2.Length;
					int maxLength = n1 > n2 ? n1 : n2;
					for (int i = 0; i < maxLength; i++)
					{
						if (i > (s1.Length - 1))
						{
							return -1;
						}
						if (i > (s2.Length - 1))
						{
							return 1;
						}
						int codeX = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzАБВГДЕЁЖЗИЙКЛМНОПРСТУФХЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя".IndexOf(s1[i]);//Нна русском
						int codeY = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzАБВГДЕЁЖЗИЙКЛМНОПРСТУФХЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя".IndexOf(s2[i]);//Нна русском
						if (codeX < codeY)
						{
							return -1;
						}
						else if (codeX > codeY)
						{
							return 1;
						}
					}
					return 0;
				});
				List<XmlAttribute> attributesSorted = new List<XmlAttribute>();
				if (elementNs!=null)
				{
					attributesSorted.Add(elementNs);
				}
				attributesSorted.AddRange(namespaceOtherAtts);
				attributesSorted.AddRange(attributesWithPrefix);
				attributesSorted.AddRange(attributesWithoutPrefix);
				// Rebuild order: the element's own prefix declaration, other declarations by
				// value, prefixed attributes by namespace URI, then unprefixed ones.
				node.Attributes.RemoveAll();
				foreach (XmlAttribute atr in attributesSorted)
				{
					node.Attributes.Append(atr);
				}
			}
			//Указываем текущщие неймспейсы для потомков, если новые из них нужны, будут дописаны
			foreach (XmlNode child in node.ChildNodes)
			{
				// Children get copies of both maps, so prefixes assigned inside one subtree stay
				// invisible to its siblings. The ref counter still increments, so two sibling
				// subtrees needing urn:b get different nsN.
				Dictionary<string, string> currentNsDictionaryNew = currentNsDictionary.ToDictionary(entry => entry.Key, entry => entry.Value);
				Dictionary<string, string> nsOldNsDictionaryNew = nsOldNsDictionary.ToDictionary(entry => entry.Key, entry => entry.Value);
				ProcessNode(child, currentNsDictionaryNew, nsOldNsDictionaryNew, excludedNodeTypes, remNodeList, ref nsCounter);
			}
		}

		private string LookupKey(Dictionary<string, string> dict, string value)
		{
			if (dict.ContainsValue(value))
			{
				// Returns the first key mapped to the URI, or an empty string, which callers read
				// as no prefix assigned yet.
				return dict.First(p => p.Value == value).Key;
			}
			return String.Empty;
		}
		#endregion

		#region Properties

		public override Type[] InputTypes
		{
			get
			{
				return this._inputTypes;
			}
		}

		public override Type[] OutputTypes
		{
			get
			{
				return this._outputTypes;
			}
		}

		private Type[] _inputTypes;

		private Type[] _outputTypes;

		private XmlDocument document;

		//States
		private XmlNode _targetParentNode;

		#endregion
	}

	internal class XmlTextWriterEx : XmlTextWriter
	{
		public XmlTextWriterEx(TextWriter writer) : base(writer) { }

		/// <summary>
		/// XmlElement.WriteTo closes empty elements through WriteEndElement; routing that to
		/// WriteFullEndElement writes &lt;a&gt;&lt;/a&gt; instead of &lt;a/&gt;.
		/// </summary>
		public override void WriteEndElement()
		{
			base.WriteFullEndElement();
		}
	}
}
