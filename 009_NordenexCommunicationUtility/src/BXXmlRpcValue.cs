using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Представляет базовый класс для типизированного значения в формате объекта XML-RPC согласно спецификации http://xmlrpc.com/spec.md
	/// </summary>
	/// <remarks>
	/// <para>Класс BXXmlRpcValue представляет абстрактный объект XML-RPC со следующими типами:</para>
	/// <list type="bullet">
	/// <item><description>BXXmlRpcIntegerValue</description></item>
	/// <item><description>BXXmlRpcBooleanValue</description></item>
	/// <item><description>BXXmlRpcStringValue</description></item>
	/// <item><description>BXXmlRpcDoubleValue</description></item>
	/// <item><description>BXXmlRpcDateTimeValue</description></item>
	/// <item><description>BXXmlRpcBinaryValue</description></item>
	/// <item><description>BXXmlRpcArrayValue</description></item>
	/// <item><description>BXXmlRpcStructValue</description></item>
	/// </list>
	/// <para>Показанные объекты могут быть приведены к классу BXXmlRpcValue с помощью оператора "as" или явного приведени типа.</para>
	/// <para>В классе реализована сериализация переменных (XmlRpcVariable) в XML документ.</para>
	/// <para>Для того, чтобы создать объект BXXmlRpcValue из XML документа необходимо использовать метод <see cref="BXXmlRpcValue.ReadValue(System.Xml.XmlNode)"/>.</para>
	/// <para> Для доступа к значению BXXmlRpcValue, необходимо использовать свойства класса BXXmlRpcValue{T}: для массива - свойство BXXmlRpcArrayValue.Value, для структуры - свойство BXXmlRpcStructValue.Value,
	/// для строки - свойство BXXmlRpcStringValue.Value и т.п. </para>
	/// </remarks>
	public abstract class BXXmlRpcValue
	{
		/// <summary>
		/// Тип XML-RPC значения.
		/// </summary>
		public BXXmlRpcValueType ValueType { get; protected set; }

		/// <summary>
		/// Создает новый экземпляр класса <see cref="BXXmlRpcValue"/> с указанным типом.
		/// </summary>
		/// <param name="valueType">Тип XML-RPC значения</param>
		internal BXXmlRpcValue(BXXmlRpcValueType valueType)
		{ this.ValueType = valueType; }
		/// <summary>
		/// Создает экземпляр типизированного объекта связанного с XML-RPC блоком.
		/// </summary>
		/// <param name="node">Объект ввода/вывода XML-RPC блока.</param>
		/// <returns>Типизированное значение.</returns>
		internal static BXXmlRpcValue ReadValue(XmlNode node)
		{
			// A value without a type element, such as bare text, is read as a string from the
			// value node itself.
			XmlNode baseParamValueNode = node.FirstChild;
			if (baseParamValueNode == null || baseParamValueNode.NodeType != XmlNodeType.Element)
				return new BXXmlRpcStringValue(node);
			switch (baseParamValueNode.Name)
			{
				case "int":
				// "int" and "i4" are the two names XML-RPC allows for integers.
				case "i4":
					return new BXXmlRpcIntegerValue(baseParamValueNode);
				case "boolean":
					return new BXXmlRpcBooleanValue(baseParamValueNode);
				case "string":
					return new BXXmlRpcStringValue(baseParamValueNode);
				case "double":
					return new BXXmlRpcDoubleValue(baseParamValueNode);
				case "dateTime.iso8601":
					return new BXXmlRpcDateTimeValue(baseParamValueNode);
				case "base64":
					return new BXXmlRpcBinaryValue(baseParamValueNode);
				case "array":
					return new BXXmlRpcArrayValue(baseParamValueNode);
				case "struct":
					return new BXXmlRpcStructValue(baseParamValueNode);
				default:
					// An unknown type element is read as a string from the outer node rather than
					// rejected.
					return new BXXmlRpcStringValue(node);
			}
		}

		/// <summary>
		/// возвращает значение как объект типов: <see cref="System.Int32"/>, <see cref="System.Boolean"/>, <see cref="System.String"/>, <see cref="System.Double"/>, <see cref="System.DateTime"/>.
		/// </summary>
		/// <returns><see cref="System.Object"/> содержащий значение переменекной (XmlRpcVariable.Value/).</returns>
		public abstract object GetValue();

		/// <summary>
		/// Сериализует переменную <see cref="BXXmlRpcValue"/> как XML узел.
		/// </summary>
		/// <remarks>
		///  Метод является абстрактным, т.к. переменная может содержать вложенные переменные (см: <see cref="BXXmlRpcArrayValue"/>, <see cref="BXXmlRpcStructValue"/>).
		/// </remarks>
		/// <param name="xml">Объект класса <see cref="System.Xml.XmlWriter"/>, используемый для записи XML.</param>
		public abstract void WriteXml(XmlWriter xml);

		/// <summary>
		/// Выводит структуру <see cref="BXXmlRpcValue"/> в удобном для чтения виде
		/// </summary>
		/// <param name="value"><see cref="BXXmlRpcValue"/>, структуру которого нужно вывести</param>
		/// <returns>Строка с описанием структуры</returns>
		public static string DebugOutput(BXXmlRpcValue value)
		{
			// Prints a null value as "null", unlike a value whose content is null, which prints as
			// an empty string.
			if (value == null)
				return "null";

			switch (value.ValueType)
			{
				case BXXmlRpcValueType.Array:
					// If the object does not match its declared type, the switch falls through to
					// the GetValue output below.
					BXXmlRpcArrayValue arrayValue = value as BXXmlRpcArrayValue;
					if (arrayValue != null)
					{
						StringBuilder sb = new StringBuilder();
						sb.AppendLine("[");
						bool needDelimiter = false;
						// Nested values recurse, but only the first line of each nested item is
						// indented.
						foreach (BXXmlRpcValue nextValue in arrayValue.Value)
						{
							if (needDelimiter)
								sb.AppendLine(",");
							else
								needDelimiter = true;
							sb.Append("\t");
							sb.Append(DebugOutput(nextValue));
						}
						sb.AppendLine();
						sb.Append("]");
						return sb.ToString();
					}
					break;
				
				case BXXmlRpcValueType.Struct:
					BXXmlRpcStructValue structValue = value as BXXmlRpcStructValue;
					if (structValue != null)
					{
						StringBuilder sb = new StringBuilder();
						sb.AppendLine("{");
						bool needDelimiter = false;
						foreach (System.Collections.Generic.KeyValuePair<string, BXXmlRpcValue> kv in structValue.Value)
						{
							if (needDelimiter)
								sb.AppendLine(",");
							else
								needDelimiter = true;
							sb.Append("\t");
							sb.Append(kv.Key);
							sb.Append(": ");
							sb.Append(DebugOutput(kv.Value));
						}
						sb.AppendLine();
						sb.Append("}");
						return sb.ToString();
					}
					break;
				
				case BXXmlRpcValueType.Binary:
					// Binary content is replaced by a fixed marker instead of printing the bytes.
					return "B1NARY DATA";
				
			}
			object valueObj = value.GetValue();
			// Other types use their ToString, so formatting follows the current culture, e.g. for
			// doubles and dates.
			return valueObj == null ? "" : valueObj.ToString();
		}
	}
}
