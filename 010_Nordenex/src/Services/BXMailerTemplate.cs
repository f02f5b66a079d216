/*
 * Maps mail templates to the b_MailerTemplates table and their allowed sites to
 * b_MailerTemplates_Sites, with each property reading or writing a field registered in the nested
 * Scheme under the same key. GetList selects templates by name and site through the linked site
 * rows. GenerateMessage expands #key# placeholders in sender, recipients, subject, body and Bcc
 * via ProcessString, first from default and then from user parameters, and builds a MailMessage
 * whose HTML flag follows BodyType. VerifyEntry refreshes LastUpdated before the base entity
 * validates a change.
 */
using System;
using System.Data.SqlTypes;
using System.Data;
using System.Collections.Specialized;
using System.Net.Mail;

using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex;


namespace Nordenex.Services
{
	/// <summary>
	/// Предоставляет функции для работы с почтовыми шаблонами.
	/// </summary>
	public class BXMailerTemplate : BXEntity<BXMailerTemplate, BXMailerTemplateCollection, BXMailerTemplate.Scheme>
	{
		#region Методы управления базовой сущностью

		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "MailerTemplate"; }
		}

		#endregion

		#region База данных

		public class Scheme : BXScheme<Scheme>
		{
			/// <summary>
			/// Registers the column map for b_MailerTemplates; the property accessors look fields
			/// up by these same string keys, so renaming a key means changing both places.
			/// </summary>
			static Scheme()
			{
				SetTable("b_MailerTemplates", "mt");

				AddField("Id", new BXTableField("id", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("name", SqlDbType.NVarChar, 128, false));
				AddField("LastUpdated", new BXTableField("last_updated", SqlDbType.DateTime, false));
				AddField("Active", new BXTableField("active", SqlDbType.Bit, false));
				AddField("EmailFrom", new BXTableField("email_from", SqlDbType.NVarChar, 256, false));
				AddField("EmailTo", new BXTableField("email_to", SqlDbType.NVarChar, 256, false));
				AddField("Subject", new BXTableField("subject", SqlDbType.NVarChar, 256, false));
				AddField("Message", new BXTableField("message", SqlDbType.NVarChar, false));
				AddField("BodyType", new BXTableField("body_type", SqlDbType.Char, 4, false));
				AddField("Bcc", new BXTableField("bcc", SqlDbType.NVarChar, 256, false));

				// Sites links to template-site rows whose TemplateId matches this entity's Id,
				// exposed through the Sites property and the Fields.Sites path that GetList
				// filters on.
				AddField("Sites", new BXLinkedField<BXSite, BXSiteCollection, BXSite.Scheme>("Sites", BXEntity<BXSite, BXSiteCollection, BXSite.Scheme>.Fields.TemplateId, SelectField("Id").Name, new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "TemplateId", "TS", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase LastUpdated { get { return GetField("LastUpdated"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase EmailFrom { get { return GetField("EmailFrom"); } }
			public BXSchemeFieldBase EmailTo { get { return GetField("EmailTo"); } }
			public BXSchemeFieldBase Subject { get { return GetField("Subject"); } }
			public BXSchemeFieldBase Message { get { return GetField("Message"); } }
			public BXSchemeFieldBase BodyType { get { return GetField("BodyType"); } }
			public BXSchemeFieldBase Bcc { get { return GetField("Bcc"); } }

			public BXSite.Scheme Sites { get { return ((BXLinkedField)GetField("Sites")).Scheme as BXSite.Scheme; } }
		}

		public class BXSite : BXLinkedEntity<BXSite, BXSiteCollection, BXSite.Scheme>
		{
			public override string ModuleId
			{
				get { return "main"; }
			}

			public override string EntityId
			{
				get { return "BXMailerTemplateSite"; }
			}

			public string SiteId
			{
				// The stored value passes through TextEncoder.Encode before it is returned, so
				// BXSiteCollection.Contains compares encoded values with the raw argument,
				// ignoring case.
				get { return TextEncoder.Encode(GetValue<string>(Fields.SiteId.Name)); }
				set { SetValue(Fields.SiteId.Name, value); }
			}

			public int TemplateId
			{
				get { return GetValue<int>(Fields.TemplateId.Name); }
				set { SetValue(Fields.TemplateId.Name, value); }
			}

			public BXSite()
			{
			}

			public BXSite(string siteId)
			{
				SiteId = siteId;
			}

			public class Scheme : BXScheme<Scheme>
			{
				static Scheme()
				{
					SetTable("b_MailerTemplates_Sites", "mts");

					AddField("TemplateId", new BXTableField("templateId", SqlDbType.Int, false));
					AddField("SiteId", new BXTableField("siteId", SqlDbType.VarChar, 50, false));
					AddField("Site", new BXSchemeField("Site", typeof(Nordenex.BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "TSS", true)));
				}

				public BXSchemeFieldBase TemplateId { get { return GetField("TemplateId"); } }
				public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
				public Nordenex.BXSite.Scheme Site { get { return (Nordenex.BXSite.Scheme)((BXSchemeField)GetField("Site")).Scheme; } }
			}
		}

		public class BXSiteCollection : BXEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme>
		{
			public void Add(string siteId)
			{
				base.Add(new BXSite(siteId));
			}

			public bool Contains(string siteId)
			{
				return this.Exists(delegate(BXSite item)
				{
					return string.Equals(item.SiteId, siteId, StringComparison.InvariantCultureIgnoreCase);
				});
			}
		}

		#endregion

		#region Свойства

		public int Id
		{
			get { return GetValue<int>("Id"); }
		}

		/// <summary>
		/// Возвращает или задает символьный идентификатор шаблона (регистр не учитывается).
		/// </summary>
        public string Name
        {
            get { return GetValue<string>("Name"); }
            // Null becomes an empty string and the value is lowercased, so "UserRegister" is
            // stored as "userregister"; the constructor that takes a name goes through here too.
            set { SetValue("Name", (value ?? string.Empty).ToLowerInvariant()); }
        }

		public DateTime LastUpdated
		{
			get { return GetValue<DateTime>("LastUpdated"); }
		}

		/// <summary>
		/// Возвращает или задает значение, указывающее, доступен ли шаблон для использования.
		/// </summary>
		public bool Active
		{
			get { return GetValue<bool>("Active"); }
			set { SetValue("Active", value); }
		}

		/// <summary>
		/// Возвращает или задает источник с декларацией отправителя сообщения.
		/// </summary>
		public string EmailFrom
		{
			get { return GetValue<string>("EmailFrom"); }
			set { SetValue("EmailFrom", value); }
		}

		/// <summary>
		/// Возвращает или задает источник с декларацией получателя сообщения.
		/// Может быть задано несколько адресов, разделенных запятыми.
		/// </summary>
		public string EmailTo
		{
			get { return GetValue<string>("EmailTo"); }
			set { SetValue("EmailTo", value); }
		}

		/// <summary>
		/// Возвращает или задает источник с темой сообщения.
		/// </summary>
		public string Subject
		{
			get { return GetValue<string>("Subject"); }
			set { SetValue("Subject", value); }
		}

		/// <summary>
		/// Возвращает или задает источник с текстом сообщения.
		/// </summary>
		public string Message
		{
			get { return GetValue<string>("Message"); }
			set { SetValue("Message", value); }
		}

		public BXMailerTemplateBodyType BodyType
		{
			get
			{
				// Only a stored "html", in any case, reads as Html; "text" and any other or null
				// value read as Text, and the setter only ever writes "html" or "text".
				return string.Equals(
					GetValue<string>("BodyType"),
					"html",
					StringComparison.OrdinalIgnoreCase
				) ? BXMailerTemplateBodyType.Html : BXMailerTemplateBodyType.Text;
			}
			set
			{
				SetValue("BodyType", value == BXMailerTemplateBodyType.Html ? "html" : "text");
			}
		}

		public string Bcc
		{
			get { return GetValue<string>("Bcc"); }
			set { SetValue("Bcc", value); }
		}

		public BXSiteCollection Sites
		{
			get { return GetLinkedValue<BXSiteCollection>("Sites"); }
		}

		/// <summary>
		/// Обрабатывает строку с подстановками вида #name#.
		/// </summary>
		private static string ProcessString(string input, NameValueCollection defaultParameters, NameValueCollection userParameters)
		{
			// Defaults are replaced before user parameters, so a key present in both takes the
			// default value: with SITE=a in defaults and SITE=b in user parameters, "#SITE#"
			// becomes "a". Text inserted by a default value is scanned again for user keys; null
			// or empty keys are skipped, and both collections must be non-null or the foreach
			// throws.
			string result = input;
			foreach (string key in defaultParameters)
			{
				if (!String.IsNullOrEmpty(key))
					result = BXStringUtility.ReplaceIgnoreCase(
						result,
						"#" + key + "#",
						defaultParameters[key]
					);
			}
			foreach (string key in userParameters)
			{
				if (!String.IsNullOrEmpty(key))
					result = BXStringUtility.ReplaceIgnoreCase(
						result,
						"#" + key + "#",
						userParameters[key]
					);
			}
			return result;
		}

		#endregion

		#region Методы

		public static BXMailerTemplateCollection GetList(string name, string siteId)
		{
			// Both conditions must hold; name is compared exactly as passed, while stored names
			// are lowercase because of the Name setter, and the site condition goes through the
			// linked site rows.
			BXFilter filter = new BXFilter(new BXFilterItem(Fields.Name, BXSqlFilterOperators.Equal, name), new BXFilterItem(Fields.Sites.SiteId, BXSqlFilterOperators.Equal, siteId));
			return GetList(filter, (BXOrderBy)null);
		}

		public MailMessage GenerateMessage(NameValueCollection defaultParameters, NameValueCollection userParameters)
		{
			MailMessage mailMessage = new MailMessage();

			// MailAddress throws when the expanded sender is empty or not a valid address, so a
			// template needs an EmailFrom that expands to one address.
			mailMessage.From = new MailAddress(ProcessString(EmailFrom, defaultParameters, userParameters));

			string emailTo = ProcessString(EmailTo, defaultParameters, userParameters);
			// MailAddressCollection.Add accepts a comma-separated list, which is how several
			// recipients get in; the empty check skips Add, which throws on an empty string.
			if (!String.IsNullOrEmpty(emailTo))
				mailMessage.To.Add(emailTo);

			mailMessage.Subject = ProcessString(Subject, defaultParameters, userParameters);
			mailMessage.IsBodyHtml = BodyType == BXMailerTemplateBodyType.Html;
			mailMessage.Body = ProcessString(Message, defaultParameters, userParameters);

			// Bcc follows the same rule as EmailTo: it is expanded, then added only when
			// non-empty.
			string bcc = ProcessString(Bcc, defaultParameters, userParameters);
			if (!String.IsNullOrEmpty(bcc))
				mailMessage.Bcc.Add(bcc);

			return mailMessage;
		}

		#endregion

		public BXMailerTemplate()
		{
		}

		public BXMailerTemplate(string mailerType)
		{
			Name = mailerType;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Sets LastUpdated to local DateTime.Now before base verification runs; this is the
			// only place the class writes that field, since the property has no setter.
			SetValue("LastUpdated", DateTime.Now);
			return base.VerifyEntry();
		}
	}
}
