// Stand-in for Windows: toast notifications and the XML document they are made of, thin over
// System.Xml. Not the real Windows API; a toast that is shown is written to the console.
using System;
using System.Linq;

using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
	public class XmlNode
	{
		internal XmlNode(System.Xml.XmlNode node)
		{
			Node = node;
		}

		internal System.Xml.XmlNode Node { get; }

		/// <summary>
		/// Appends the child to this node's children and returns it.
		/// </summary>
		public XmlNode AppendChild(XmlNode newChild)
		{
			Node.AppendChild(newChild.Node);
			return newChild;
		}

		/// <summary>
		/// Wraps a node of System.Xml, an element as an XmlElement.
		/// </summary>
		internal static XmlNode Wrap(System.Xml.XmlNode node)
		{
			if (node == null)
			{
				return null;
			}
			return node is System.Xml.XmlElement element ? new XmlElement(element) : new XmlNode(node);
		}
	}

	public sealed class XmlElement : XmlNode
	{
		internal XmlElement(System.Xml.XmlElement element) : base(element)
		{
		}

		/// <summary>
		/// Sets the attribute to the value.
		/// </summary>
		public void SetAttribute(string attributeName, string attributeValue)
		{
			((System.Xml.XmlElement)Node).SetAttribute(attributeName, attributeValue);
		}
	}

	public sealed class XmlNodeList
	{
		private readonly System.Xml.XmlNodeList _Nodes;

		internal XmlNodeList(System.Xml.XmlNodeList nodes)
		{
			_Nodes = nodes;
		}

		public XmlNode this[int index]
		{
			get { return XmlNode.Wrap(_Nodes[index]); }
		}
	}

	public sealed class XmlDocument
	{
		internal XmlDocument(string xml)
		{
			Document = new System.Xml.XmlDocument();
			Document.LoadXml(xml);
		}

		internal System.Xml.XmlDocument Document { get; }

		/// <summary>
		/// The elements with this tag name, in document order.
		/// </summary>
		public XmlNodeList GetElementsByTagName(string tagName)
		{
			return new XmlNodeList(Document.GetElementsByTagName(tagName));
		}

		/// <summary>
		/// A new text node of this document.
		/// </summary>
		public XmlNode CreateTextNode(string data)
		{
			return XmlNode.Wrap(Document.CreateTextNode(data));
		}

		/// <summary>
		/// The first node that the XPath selects, or null.
		/// </summary>
		public XmlNode SelectSingleNode(string xpath)
		{
			return XmlNode.Wrap(Document.SelectSingleNode(xpath));
		}
	}
}

namespace Windows.UI.Notifications
{
	public enum ToastTemplateType
	{
		ToastImageAndText01,
	}

	public sealed class ToastNotification
	{
		public ToastNotification(XmlDocument content)
		{
			Content = content;
		}

		public XmlDocument Content { get; }
	}

	public sealed class ToastNotifier
	{
		/// <summary>
		/// Shows the toast: writes its text to the console.
		/// </summary>
		public void Show(ToastNotification notification)
		{
			System.Xml.XmlNodeList texts = notification.Content.Document.GetElementsByTagName("text");
			Console.WriteLine("Toast: {0}", string.Join(" ", texts.Cast<System.Xml.XmlNode>().Select(text => text.InnerText)));
		}
	}

	public static class ToastNotificationManager
	{
		/// <summary>
		/// The XML of the toast template, with an empty image and text to fill in.
		/// </summary>
		public static XmlDocument GetTemplateContent(ToastTemplateType type)
		{
			return new XmlDocument("<toast><visual><binding template=\"" + type + "\"><image id=\"1\" src=\"\"/><text id=\"1\"></text></binding></visual></toast>");
		}

		/// <summary>
		/// A notifier that shows toasts.
		/// </summary>
		public static ToastNotifier CreateToastNotifier()
		{
			return new ToastNotifier();
		}
	}
}
