/*
 * Records an outgoing mail request as a row in b_MailerEvents and then calls BXMailer.Check. Every
 * instance shares one static parameterized insert command, built lazily by CreateSqlClasses, and
 * Send fills and runs it under a static lock because the parameter values live on that shared
 * object. Template names are trimmed and lowercased on assignment, the parameters are serialized
 * into one column, and CharToStatus and StatusToChar translate the single-letter status codes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
	/// <summary>
	/// Почтовое событие
	/// </summary>
	public class BXMailerEvent
	{
		/// <summary>
		/// Внутренний идентификатор шаблона
		/// </summary>
		private int _TemplateId;
        /// <summary>
        /// Comando sql.
        /// </summary>
		private static BXSqlCommand _WriteEvent;
		/// <summary>
		/// Создает Sql команды.
		/// </summary>
		private static void CreateSqlClasses()
		{
			// Built once; later calls see the field non-null and return. Send calls this again
			// inside the lock before using the command.
			if (_WriteEvent == null)
			{
				_WriteEvent = new Nordenex.DataLayer.BXSqlCommand(
					"INSERT INTO b_MailerEvents (template, site, parameters, duplicate, template_id) VALUES (@template, @site, @parameters, @duplicate, @template_id)"
					);
				_WriteEvent.Parameters.Add("@template", SqlDbType.NVarChar, 128);
				_WriteEvent.Parameters.Add("@site", SqlDbType.NVarChar, 128);
				_WriteEvent.Parameters.Add("@parameters", SqlDbType.NVarChar);
				_WriteEvent.Parameters.Add("@duplicate", SqlDbType.Char, 1);
				_WriteEvent.Parameters.Add("@template_id", SqlDbType.Int);
			}
		}
		/// <summary>
		/// Статус событий в виде строки.
		/// </summary>
		/// <param name="ch">Строка статуса.</param>
		/// <returns>Состояние.</returns>
		public static BXMailerEventStatus CharToStatus(string ch)
		{
			if (string.IsNullOrEmpty(ch))
				return BXMailerEventStatus.NotProcessed;
			// Matching trims and ignores case, so " p " gives SomeSent; any letter not listed,
			// including N, maps to NotProcessed.
			if (ch.Trim().Equals("Y", StringComparison.CurrentCultureIgnoreCase))
				return BXMailerEventStatus.AllSent;
			if (ch.Trim().Equals("F", StringComparison.CurrentCultureIgnoreCase))
				return BXMailerEventStatus.NoneSent;
			if (ch.Trim().Equals("P", StringComparison.CurrentCultureIgnoreCase))
				return BXMailerEventStatus.SomeSent;
			if (ch.Trim().Equals("O", StringComparison.CurrentCultureIgnoreCase))
				return BXMailerEventStatus.NoTemplate;
			return BXMailerEventStatus.NotProcessed;
		}
        /// <summary>
        /// Статус в виде строки.
        /// </summary>
        /// <param name="s">Состояние.</param>
        /// <returns>Строка.</returns>
		public static string StatusToChar(BXMailerEventStatus s)
		{
			// Inverse of CharToStatus: NotProcessed and any unlisted value give "N", which
			// CharToStatus reads back as NotProcessed.
			switch (s)
			{
				case BXMailerEventStatus.AllSent:
					return "Y";
				case BXMailerEventStatus.NoneSent:
					return "F";
				case BXMailerEventStatus.SomeSent:
					return "P";
				case BXMailerEventStatus.NoTemplate:
					return "O";
			}
			return "N";
		}

		private NameValueCollection _Parameters = new NameValueCollection();
		private string _TemplateName = "";
		private string _SiteName = "";
		/// <summary>
		/// Duplicate sending stays on unless SendDuplicate is cleared.
		/// </summary>
		private bool _Duplicate = true;

		/// <summary>
		/// Создает почтовое событие
		/// </summary>
		public BXMailerEvent()
		{
			CreateSqlClasses();
		}
        /// <summary>
        /// Параметры письма.
        /// </summary>
		public NameValueCollection Parameters
		{
			get { return _Parameters; }
		}
        /// <summary>
        /// Название шаблона письма.
        /// </summary>
		public string Template
		{
			get { return _TemplateName; }
			set
			{
				// Normalized on set: " Welcome " becomes "welcome", and null or empty becomes "".
				_TemplateName = (String.IsNullOrEmpty(value) ? "" : value.Trim().ToLower());
			}
		}
        /// <summary>
        /// Сайт.
        /// </summary>
		public string Site
		{
			get { return _SiteName; }
			set { _SiteName = value; }
		}
        /// <summary>
        /// Дубляж сообщения.
        /// </summary>
		public bool SendDuplicate
		{
			get { return _Duplicate; }
			set { _Duplicate = value; }
		}
        /// <summary>
        /// Идентификатор шаблона письма.
        /// </summary>
		public int TemplateId
		{
			get { return _TemplateId; }
			set { _TemplateId = value; }
		}
        /// <summary>
        /// Отправка письма.
        /// </summary>
		public void Send()
		{
			if (_TemplateName == null)
			{
				_TemplateName = String.Empty;
			}
			// Site must be non-null; an empty string is accepted.
			if (_SiteName == null)
			{
				throw new System.MissingFieldException("'Site' field should be initialized.");
			}
			// The lock covers filling and executing the shared command, so concurrent Send calls
			// cannot mix their parameter values.
			lock (_Lock)
			{
				CreateSqlClasses();

				_WriteEvent.Parameters["@template"].Value = _TemplateName;
				_WriteEvent.Parameters["@site"].Value = _SiteName;

				var dic = new Dictionary<string, string>();
				// Copied into a dictionary before serialization; a key added several times yields
				// NameValueCollection's comma-joined string, e.g. "a,b".
				foreach (string key in _Parameters.AllKeys)
				{
					dic.Add(key, _Parameters[key]);
				}

				_WriteEvent.Parameters["@parameters"].Value = BXSerializer.Serialize(dic);
				_WriteEvent.Parameters["@duplicate"].Value = BXStringUtility.BoolToChar(_Duplicate);
                _WriteEvent.Parameters["@template_id"].Value = _TemplateId;
				_WriteEvent.ExecuteNonQuery();
			}
			// Called after the lock is released, once the row has been written.
			BXMailer.Check();
		}

		/// <summary>
		/// Static, so it serializes every instance's use of the one shared _WriteEvent.
		/// </summary>
		private static object _Lock = new object();
	}
}
