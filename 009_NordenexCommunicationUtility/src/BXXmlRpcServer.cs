/*
 * Base class for an XML-RPC endpoint. The string, stream, text and XmlReader entry points all
 * follow the same path. They load the request into an XmlDocument, and ReadRoot extracts the
 * method name and parameters. The abstract ProcessMethod is then called, and either its result or
 * a fault is written as a methodResponse. Only exceptions from ProcessMethod become faults,
 * through ProcessError. Malformed XML or an invalid methodCall throws to the caller. FormatOutput
 * affects only the writers the class creates itself.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;

#endregion

namespace Nordenex.CommunicationUtility
{
	//http://www.xmlrpc.com/spec
	public abstract class BXXmlRpcServer
	{
		#region Properties

		public bool FormatOutput
		{
			get; set;
		}

		#endregion  

		#region Handlers

		/// <summary>
		/// Default mapping puts the exception message into faultString with code 0; subclasses can
		/// override it to choose other codes.
		/// </summary>
		protected virtual MethodFault ProcessError(Exception ex)
		{
			return new MethodFault { String = ex.Message, Code = 0 };
		}

		protected abstract BXXmlRpcValue ProcessMethod(string methodName, BXXmlRpcValue[] parameters);

		#endregion

		#region Validators

		/// <summary>
		/// Null arrays count as empty. Types are compared by position. Example: actual [int,
		/// string] with expected (Integer, String) gives true, while expected (Integer) fails on
		/// the count.
		/// </summary>
		public static bool ValidateParameters(BXXmlRpcValue[] actual, params BXXmlRpcValueType[] expected)
		{
			int expectedCount = expected == null ? 0 : expected.Length;
			int actualCount = actual == null ? 0 : actual.Length;

			if (expectedCount != actualCount)
				return false;

			if (expectedCount == 0)
				return true;

			for (int i = 0; i < expectedCount; i++)
				if (expected[i] != actual[i].ValueType)
					return false;

			return true;
		}

		/// <summary>
		/// StartsWith lets a content type with parameters, such as a charset suffix, pass.
		/// </summary>
		public static void ValidateRequest(HttpRequest request)
		{
			if (request.RequestType != "POST")
				throw new InvalidOperationException("XML-RPC standard requires POST request type.");
			if (!request.ContentType.StartsWith("text/xml"))
				throw new InvalidOperationException("XML-RPC standard requires text/xml content type.");
		}

		#endregion

		#region ProcessRequest

		/// <summary>
		/// When output is null the method still runs but its result is discarded. A null
		/// outputEncoding falls back to UTF-8.
		/// </summary>
		public void ProcessStream(Stream input, Stream output, Encoding outputEncoding)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			XmlDocument request = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities referenced by
			// the request.
			request.XmlResolver = null;

			request.Load(input);

			MethodCall method = ReadRoot(request);

			BXXmlRpcValue result;
			try
			{
				result = this.ProcessMethod(method.Name, method.Parameters.ToArray());
			}
			catch (Exception ex)
			{
				MethodFault fault = ProcessError(ex);
				if (output != null)
				{
					using (XmlTextWriter xml = new XmlTextWriter(output, outputEncoding ?? Encoding.UTF8))
					{
						if (FormatOutput)
							SetupXmlTextWriter(xml);
						WriteFault(xml, fault);
					}
				}
				return;
			}
			if (output != null)
			{
				using (XmlTextWriter xml = new XmlTextWriter(output, outputEncoding ?? Encoding.UTF8))
				{
					if (FormatOutput)
						SetupXmlTextWriter(xml);
					WriteOutput(xml, result);
				}
			}
		}

		public void ProcessText(TextReader input, TextWriter output)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			XmlDocument request = new XmlDocument();
			request.XmlResolver = null;
			request.Load(input);

			MethodCall method = ReadRoot(request);

			BXXmlRpcValue result;
			try
			{
				result = this.ProcessMethod(method.Name, method.Parameters.ToArray());
			}
			catch (Exception ex)
			{
				MethodFault fault = ProcessError(ex);
				if (output != null)
				{
					using (XmlTextWriter xml = new XmlTextWriter(output))
					{
						if (FormatOutput)
							SetupXmlTextWriter(xml);
						WriteFault(xml, fault);
					}
				}
				return;
			}
			if (output != null)
			{
				using (XmlTextWriter xml = new XmlTextWriter(output))
				{
					if (FormatOutput)
						SetupXmlTextWriter(xml);
					WriteOutput(xml, result);
				}
			}
		}

		/// <summary>
		/// The caller's writer is used as is, so FormatOutput has no effect here and the writer is
		/// not disposed.
		/// </summary>
		public void ProcessXml(XmlReader input, XmlWriter output)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			XmlDocument request = new XmlDocument();
			request.Load(input);

			MethodCall method = ReadRoot(request);

			BXXmlRpcValue result;
			try
			{
				result = this.ProcessMethod(method.Name, method.Parameters.ToArray());
			}
			catch (Exception ex)
			{
				MethodFault fault = ProcessError(ex);
				if (output != null)
				{
					WriteFault(output, fault);
				}
				return;
			}
			if (output != null)
			{
				WriteOutput(output, result);
			}
		}

		/// <summary>
		/// Unlike the other entry points, a fault is returned as the response text instead of being
		/// thrown.
		/// </summary>
		public string ProcessString(string input)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			XmlDocument request = new XmlDocument();
			request.XmlResolver = null;

			request.LoadXml(input);

			MethodCall method = ReadRoot(request);
			
			BXXmlRpcValue result;
			try
			{
				result = this.ProcessMethod(method.Name, method.Parameters.ToArray());
			}
			catch (Exception ex)
			{
				MethodFault fault = ProcessError(ex);

				using (StringWriter output = new StringWriter())
				{
					using (XmlTextWriter xml = new XmlTextWriter(output))
					{
						if (FormatOutput)
							SetupXmlTextWriter(xml);
						WriteFault(xml, fault);
					}
					return output.ToString();
				}
			}

			using (StringWriter output = new StringWriter())
			{
				using (XmlTextWriter xml = new XmlTextWriter(output))
				{
					if (FormatOutput)
						SetupXmlTextWriter(xml);
					WriteOutput(xml, result);
				}
				return output.ToString();
			}
		}

		#endregion

		#region Output

		private void WriteOutput(XmlWriter xml, BXXmlRpcValue result)
		{
			// A null result from ProcessMethod is sent as the integer -1, so the response always
			// carries one value.
			result = result ?? new BXXmlRpcIntegerValue(-1);

			xml.WriteStartDocument();
			{
				xml.WriteStartElement("methodResponse");
				{
					xml.WriteStartElement("params");
					{
						xml.WriteStartElement("param");
						{
							xml.WriteStartElement("value");
							result.WriteXml(xml);
							xml.WriteEndElement();
						}
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
		}

		/// <summary>
		/// The fault is written as a struct with faultCode and faultString inside
		/// methodResponse/fault/value.
		/// </summary>
		private void WriteFault(XmlWriter xml, MethodFault fault)
		{
			BXXmlRpcStructValue faultStruct = new BXXmlRpcStructValue();
			faultStruct.Value["faultCode"] = new BXXmlRpcIntegerValue(fault.Code);
			faultStruct.Value["faultString"] = new BXXmlRpcStringValue(fault.String);

			xml.WriteStartDocument();
			{
				xml.WriteStartElement("methodResponse");
				{
					xml.WriteStartElement("fault");
					{
						xml.WriteStartElement("value");
						faultStruct.WriteXml(xml);
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
		}

		#endregion

		#region Parsing Input

		struct MethodCall
		{
			public string Name;
			public List<BXXmlRpcValue> Parameters;
		}

		/// <summary>
		/// Only element children of methodCall are examined. The first methodName made only of
		/// letters, digits and the characters _ . : / is kept, and later ones are ignored. Example:
		/// "examples.getName" is accepted, but "get name" is rejected for its space. A rejected
		/// name leaves Name null and ends in the exception below. Each params element adds its
		/// param children in document order.
		/// </summary>
		private MethodCall ReadRoot(XmlDocument xml)
		{
			MethodCall method = new MethodCall();
			method.Parameters = new List<BXXmlRpcValue>();

			XmlElement root = xml.DocumentElement;
			if (root.Name != "methodCall")
				throw new InvalidDataException("XML-RPC standard defines the root node to be 'methodCall'");
			foreach (XmlNode child in root.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element)
					continue;
				switch (child.Name)
				{
					case "methodName":
						string name = child.InnerText;
						bool valid = true;
						for (int i = 0; i < name.Length; i++)
						{
							char ch = name[i];
							if (!char.IsLetterOrDigit(ch) && "_.:/".IndexOf(ch) < 0)
							{
								valid = false;
								break;
							}
						}
                        if (valid && !string.IsNullOrEmpty(name) && string.IsNullOrEmpty(method.Name))
                        {
                            method.Name = name;
                        }
						break;
					case "params":
						foreach (XmlNode param in child.ChildNodes)
						{
							if (param.Name == "param")
								method.Parameters.Add(ReadParam(param));
						}
						break;
				}

			}
			if (method.Name == null)
				throw new InvalidDataException("XML-RPC standard defines 'methodCall' to have non-empty 'methodName'");
			return method;
		}

		/// <summary>
		/// Uses the first element child named value and ignores any other children.
		/// </summary>
		private BXXmlRpcValue ReadParam(XmlNode param)
		{
			for (XmlNode child = param.FirstChild; child != null; child = child.NextSibling)
			{
				if (child.NodeType != XmlNodeType.Element || child.Name != "value")
					continue;
				return BXXmlRpcValue.ReadValue(child);
			}
			throw new InvalidDataException("XML-RPC standard defines each param node to contain value node");
		}

		#endregion

		#region Setup

		/// <summary>
		/// Indents with one tab per level.
		/// </summary>
		private void SetupXmlTextWriter(XmlTextWriter xml)
		{
			xml.Formatting = Formatting.Indented;
			xml.Indentation = 1;
			xml.IndentChar = '\t';
		}

		#endregion

		public struct MethodFault
		{
			public string String;
			public int Code;
		}
	}
}
