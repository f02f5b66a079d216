using System;
using System.Runtime.Serialization;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Общая основа раздела и элемента инфоблока старой версии. Сериализуемое значение
	/// "commonElementType" пишется первым, до полей наследника.
	/// </summary>
	[Serializable]
	[Obsolete("use BXIBlockCommonCollection instead")]
	public abstract class BXInfoBlockCommonElementOld : ISerializable
	{
		private BXInfoBlockCommonElementTypeOld commonElementType;

		/// <summary>
		/// Раздел или элемент; задается конструктором наследника.
		/// </summary>
		public BXInfoBlockCommonElementTypeOld CommonElementType
		{
			get { return this.commonElementType; }
			protected set { this.commonElementType = value; }
		}

		protected BXInfoBlockCommonElementOld()
		{
		}

		protected BXInfoBlockCommonElementOld(SerializationInfo info, StreamingContext context)
		{
			this.commonElementType = (BXInfoBlockCommonElementTypeOld)info.GetValue("commonElementType", typeof(BXInfoBlockCommonElementTypeOld));
		}

		protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("commonElementType", this.commonElementType);
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			GetObjectData(info, context);
		}
	}
}
