/*
 * Finds a bx:IncludeComponent tag with a given id in a file, parses its attributes and builds the
 * matching BXComponent from its virtual path. ReadFromFile checks its arguments, reads the file,
 * locates the tag with an id-specific regex, then walks the attributes with an anchored regex to
 * collect componentname and the parameter values. The component is created through BuildManager
 * and given its id, name, optional @site and parameters, and then its definition is preloaded and
 * optionally fully loaded. Each failing stage raises its own exception type, carrying the file
 * path, element id or component name.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.Compilation;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Nordenex.IO;
using Nordenex.Components;

namespace Nordenex.UI
{
	#region Exceptions declaration

	public abstract class FileException : Exception
	{
		protected string _filePath = String.Empty;

		protected FileException(string filePath)
		{
			_filePath = filePath;
		}

		public string FilePath
		{
			get { return _filePath; }
		}
	}

	public class FileIsNotFoundException : FileException
	{
		public FileIsNotFoundException(string filePath) : base(filePath) { }
	}

	public class FileIsEmptyException : FileException
	{
		public FileIsEmptyException(string filePath) : base(filePath) { }
	}

	/// <summary>
	/// Base for errors about one element in a file, carrying both the file path and the element id.
	/// </summary>
	public abstract class ElementException : Exception
	{
		protected string _filePath = String.Empty;
		protected string _elementID = String.Empty;

		protected ElementException(string filePath, string elementID)
		{
			_filePath = filePath;
			_elementID = elementID;
		}

		public string FilePath
		{
			get { return _filePath; }
		}

		public string ElementID
		{
			get { return _elementID; }
		}
	}

	public abstract class ComponentException : Exception
	{
		protected string _name = String.Empty;

		protected ComponentException(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}
	}

	public class ComponentPathIsNotFoundException : ComponentException
	{
		public ComponentPathIsNotFoundException(string name) : base(name) { }
	}

	public class ComponentCreationFailedException : ComponentException
	{
		protected string _filePath = String.Empty;

		public ComponentCreationFailedException(string name, string filePath) : base(name)
		{
			_filePath = filePath;
		}

		public string FilePath
		{
			get { return _filePath; }
		}
	}

	#endregion

	public static class BXIncludeComponentHelper
	{
		#region Constants and Variables

		static readonly string _startTag = @"<bx:IncludeComponent";
		/// <summary>
		/// The id is formatted into the pattern, double- or single-quoted, and anything except &gt;
		/// may sit between the tag name and the id.
		/// </summary>
		static readonly string _startTagWithIdTemplate = @"<bx\:IncludeComponent\s*[^>]*(?:id\s*=\s*\""{0}\""|id\s*=\s*'{0}')";

		/// <summary>
		/// \G anchors each match where the previous one ended, so NextMatch walks consecutive
		/// attributes and stops at the first text that is not an attribute, such as the closing
		/// &gt;. A value may be double-quoted, single-quoted, an &lt;%$ ... %&gt; expression,
		/// unquoted or absent.
		/// </summary>
		static readonly Regex _rxComponentAttributes = new Regex(
			@"\G(?:\s*(?<attrname>\w[-\w:]*)(?:\s*=\s*\""(?<attrval>[^\""]*)\""|\s*=\s*'(?<attrval>[^']*)'|\s*=\s*\""(?<attrval><%\s*\$.*?%>)\""|\s*=\s*'(?<attrval><%\s*\$.*?%>)'|\s*=\s*(?<attrval>[^\s=/>]*)|(?<attrval>\s*?)))",
			RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);

		#endregion

		public static BXComponent ReadFromFile(string filePath, string elementID, string[] requiredParameters, bool loadComponentDefinition, string designerSite)
		{
			if (String.IsNullOrEmpty(filePath))
			{
				throw new ArgumentException("Is not defined!", "filePath");
			}

			if (String.IsNullOrEmpty(elementID))
			{
				throw new ArgumentException("Is not defined!", "elementID");
			}

			if (!BXSecureIO.FileExists(filePath)) // File is not found
			{
				throw new FileIsNotFoundException(filePath);
			}

			string source = BXSecureIO.FileReadAllText(filePath);
			if (String.IsNullOrEmpty(source)) // File is empty
			{
				throw new FileIsEmptyException(filePath);
			}

			Regex rxTagWithElementId = new Regex(
				String.Format(_startTagWithIdTemplate, elementID),
				RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);

			Match match = rxTagWithElementId.Match(source);
			if (!match.Success) // Element is not found
			{
				throw new ElementIsNotFoundException(filePath, elementID);
			}

			int startTagIndex = match.Index;

			// Parsing starts right after the tag name: a case-insensitive match has the same
			// length as _startTag, so the offset lands on the first attribute's leading
			// whitespace.
			string elementAttributesString = source.Substring(startTagIndex + _startTag.Length);

			match = _rxComponentAttributes.Match(elementAttributesString);
			if (!match.Success) // Unable to parse attributes
			{
				throw new ElementAttributesParsingException(filePath, elementID);
			}

			string componentName = String.Empty;
			Dictionary<string, string> requiredParametersDictionary = null;

			for (; match.Success; match = match.NextMatch())
			{
				// Names are lowercased, so a later duplicate overwrites an earlier one. Example:
				// id="menu1" runat="server" componentname="demo:menu" Depth='2' gives
				// componentName demo:menu and the parameters {depth: 2}.
				string attrName = match.Groups["attrname"].Value.ToLowerInvariant();
				string attrVal = match.Groups["attrval"].Value;

				// Dynamic expressions are kept as written, and plain values are HTML-decoded, so
				// &amp; becomes &.
				if (!BXDynamicExpressionHelper.IsExpression(attrVal))
				{
					attrVal = HttpUtility.HtmlDecode(attrVal);
				}

				if (String.Equals(attrName, "componentname", StringComparison.Ordinal))
				{
					componentName = attrVal;
				}
				else if (!(String.Equals(attrName, "runat", StringComparison.Ordinal) || String.Equals(attrName, "id", StringComparison.Ordinal)))
				{
					if (requiredParameters != null && requiredParameters.Length > 0)
					{
						if (Array.FindIndex(requiredParameters, delegate(string item) { return String.Equals(item, attrName, StringComparison.OrdinalIgnoreCase); }) < 0)
						{
							continue;
						}
					}

					if (requiredParametersDictionary == null)
					{
						requiredParametersDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					}

					requiredParametersDictionary[attrName] = attrVal;
				}
			}

			if (String.IsNullOrEmpty(componentName)) // ComponentName is not defined
			{
				throw new ElementComponentNameIsNotFoundException(filePath, elementID);
			}

			string componentVirtualPath = BXComponentManager.GetPath(componentName);
			if (String.IsNullOrEmpty(componentVirtualPath)) // Component path is not found
			{
				throw new ComponentPathIsNotFoundException(componentName);
			}


			// Creates the control found at the component's virtual path and casts it to
			// BXComponent.
			BXComponent component = (BXComponent)BuildManager.CreateInstanceFromVirtualPath(componentVirtualPath, typeof(BXComponent));
			if (component == null) // Component creation failed
			{
				throw new ComponentCreationFailedException(componentName, componentVirtualPath);
			}

			component.ID = elementID;
			component.Name = componentName;
			if (designerSite != null)
			{
				component.Parameters["@site"] = designerSite;
			}

			if (requiredParametersDictionary != null)
			{
				foreach (string paramName in requiredParametersDictionary.Keys)
				{
					component.Parameters[paramName] = requiredParametersDictionary[paramName];
				}
			}

			// @site and the parsed parameters are set both before the definition preload and again
			// after ResetParameters, so they are present in both states.
			component.ForcePreLoadComponentDefinition();
			component.ResetParameters();
			if (designerSite != null)
			{
				component.Parameters["@site"] = designerSite;
			}

			if (requiredParametersDictionary != null)
			{
				foreach (string paramName in requiredParametersDictionary.Keys)
				{
					component.Parameters[paramName] = requiredParametersDictionary[paramName];
				}
			}

			// The full definition load is optional; the overloads without this flag pass true.
			if (loadComponentDefinition)
			{
				component.ForceLoadComponentDefinition();
			}

			return component;
		}

		public static BXComponent ReadFromFile(string filePath, string elementID, string[] requiredParameters, bool loadComponentDefinition)
		{
			return ReadFromFile(filePath, elementID, requiredParameters, loadComponentDefinition, null);
		}

		public static BXComponent ReadFromFile(string filePath, string elementID, string[] requiredParameters)
		{
			return ReadFromFile(filePath, elementID, requiredParameters, true);
		}

		/// <summary>
		/// Keeps every attribute as a parameter and loads the full definition.
		/// </summary>
		public static BXComponent ReadFromFile(string filePath, string elementID)
		{
			return ReadFromFile(filePath, elementID, null);
		}
	}
}
