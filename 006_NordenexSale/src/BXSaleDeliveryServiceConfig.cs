/*
 * Base class for a delivery service config. It holds common fields (site, active flag, name,
 * description, sort, extra) plus service-specific settings that subclasses store as an XML string.
 * Each config is backed by one BXSaleDeliveryServiceConfigEntity, found by service name hash and
 * site id. EnsureEntity finds that entity on first need, or copies it from the site-less record,
 * or creates a new one. Read copies the entity into the fields and passes the settings XML to
 * ReadSettingsXml; Save does the reverse through WriteSettingsXml and stores the entity. Changing
 * SiteId drops the entity, so the next Read, Save or Delete looks it up again for the new site.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Nordenex.DataLayer;

namespace Nordenex.Sale
{
    public abstract class BXSaleDeliveryServiceConfig
    {
        private BXSaleDeliveryServiceConfigEntity entity;

        protected bool isDefault = false; // тип конфигурации: встроенная в систему или созданная в настройках доставок.

        #region Common Properties

        public abstract string ServiceName { get; }

        private string siteId = string.Empty;

        private bool active = true;

        private string name = string.Empty;

        private string description = string.Empty;

        /// <summary>
        /// A new config sorts at 100 until Read or the setter changes it.
        /// </summary>
        private int sort = 100;

        private decimal extra = 0;

        #endregion

        #region Creation methods

        public BXSaleDeliveryServiceConfig()
        {
            // Calls the virtual ServiceDisplayName, so a subclass override runs before the
            // subclass constructor body does.
            Name = ServiceDisplayName;
        }

        public abstract BXSaleDeliveryServiceConfigEditor CreateConfigEditor();

        #endregion

        #region Properties

        public abstract JavaScriptConverter[] CreateJsonConverters();
        public abstract IDictionary<string, object> Serialize(JavaScriptSerializer serializer);
        public abstract void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer);
        #endregion

        #region Getter functions

        // автоматическое создание или получение доставки при старте.
        private void EnsureEntity()
        {
            // Does nothing while an entity is held, so only the first call after construction or
            // after a SiteId change queries the database.
            if (this.entity == null)
            {
                // First query: the record with this service's name hash and exactly this site id,
                // limited to one row.
                BXSaleDeliveryServiceConfigEntityCollection entities =
                    BXSaleDeliveryServiceConfigEntity.GetList(
                        new BXFilter(
                            new BXFilterItem(
                                BXSaleDeliveryServiceConfigEntity.Fields.ServiceNameHash
                                , BXSqlFilterOperators.Equal
                                , BXSaleDeliveryServiceConfigEntity.GetServiceNameHash(this.ServiceName)
                            ),
                            new BXFilterItem(BXSaleDeliveryServiceConfigEntity.Fields.SiteId, BXSqlFilterOperators.Equal, this.siteId)
                        )
                        , null, null
                        , new BXQueryParams(new BXPagingOptions(0, 1))
                    );
                if (entities.Count > 0)
                {
                    this.entity = entities[0];
                    return;
                }
                else
                {
                    // With an empty site, the first query already looked for the site-less record,
                    // so a new entity is made directly in the else branch.
                    if (!String.IsNullOrEmpty(this.siteId))
                    {
                        // если не создзавали службы под нужным сайтом то проверяем не создана ли под типом доставки * и копируем оттуда
                        entities =
                            BXSaleDeliveryServiceConfigEntity.GetList(
                                new BXFilter(
                                    new BXFilterItem(
                                        BXSaleDeliveryServiceConfigEntity.Fields.ServiceNameHash
                                        , BXSqlFilterOperators.Equal
                                        , BXSaleDeliveryServiceConfigEntity.GetServiceNameHash(this.ServiceName)
                                    ),
                                    new BXFilterItem(BXSaleDeliveryServiceConfigEntity.Fields.SiteId, BXSqlFilterOperators.Equal, string.Empty)
                                )
                                , null, null
                                , new BXQueryParams(new BXPagingOptions(0, 1))
                            );
                        if (entities.Count > 0)
                        {
                            BXSaleDeliveryServiceConfigEntity tmpEntity = entities[0];
                            // A new entity for this site that takes the site-less record's values.
                            // It is not saved here, so it is stored only when Save is called.
                            this.entity = new BXSaleDeliveryServiceConfigEntity(ServiceName, SiteId);
                            this.entity.Active = tmpEntity.Active;
                            this.entity.Name = tmpEntity.Name;
                            this.entity.Description = tmpEntity.Description;
                            this.entity.Extra = tmpEntity.Extra;
                            this.entity.Sort = tmpEntity.Sort;
                            this.entity.SettingsXml = tmpEntity.SettingsXml;

                            return;
                        }
                        else
                        {
                            // Neither a site record nor a site-less record exists, so an empty
                            // entity for this service and site is made.
                            this.entity = new BXSaleDeliveryServiceConfigEntity(ServiceName, this.SiteId);
                        }
                    }
                    else
                    {
                        this.entity = new BXSaleDeliveryServiceConfigEntity(ServiceName, this.SiteId);
                    }
                }
            }
        }

        public bool IsDefault
        {
            get { return (this.isDefault); }
            protected internal set { this.isDefault = value; }
        }

        /// <summary>
        /// Является сохраняемим.
        /// </summary>
        public bool IsPersistent
        {
            // Reading this may run the lookup in EnsureEntity and so query the database; the
            // result is the negation of the entity's IsNew.
            get { return !this.GetEntity().IsNew; }
        }


        /// <summary>
        /// Внешний метод для получения сущьности класса
        /// </summary>
        internal BXSaleDeliveryServiceConfigEntity GetEntity()
        {
            this.EnsureEntity();
            return (this.entity);
        }

        #endregion

        internal void SetEntity(BXSaleDeliveryServiceConfigEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");
            // Refuses a record that belongs to another service; the name comparison is
            // case-sensitive.
            if (!String.Equals(this.ServiceName, entity.ServiceName, StringComparison.InvariantCulture))
                throw new InvalidOperationException(string.Format("Service '{0}' is no valid in current context. '{1}' is required.", entity.ServiceName, ServiceName));

            this.entity = entity;
            // Reads immediately, so the fields reflect the record passed in; EnsureEntity does
            // nothing because the entity is now set.
            this.Read();
        }

        /// <summary>
        /// The base ignores settings XML and writes an empty string, which suits configs with no
        /// settings of their own.
        /// </summary>
        protected virtual void ReadSettingsXml(string xml) { }
        protected virtual string WriteSettingsXml() 
        {
            return string.Empty;
        }

        #region Public properties (SiteId|Active|Name|Description|Sort)

        public string SiteId
        {
            get { return (this.siteId); }
            set
            {
                string normalValue = value ?? string.Empty;
                // The comparison ignores case, so changing "S1" to "s1" keeps the old value and
                // the entity. Only a real change clears the entity, which makes EnsureEntity look
                // up again.
                if (string.Equals(this.siteId, normalValue, StringComparison.InvariantCultureIgnoreCase))
                    return;

                this.siteId = normalValue;
                this.entity = null;
            }
        }

        // Активность
        public bool Active
        {
            get { return (this.active); }
            set { this.active = value; }
        }

        // Название.
        public string Name
        {
            get { return (this.name); }
            set { this.name = value ?? string.Empty; }
        }

        // Описание.
        public string Description
        {
            get { return (this.description); }
            set { this.description = value ?? string.Empty; }
        }

        //Сортировка
        public int Sort
        {
            get { return (this.sort); }
            set { this.sort = value; }
        }

        public decimal Extra
        {
            get { return extra; }
            set { extra = value; }
        }

        #endregion
        protected void BaseAssign(BXSaleDeliveryServiceConfig source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // Assigns the fields directly rather than through the setters, so the target keeps its
            // entity even when siteId changes; isDefault is not copied.
            this.siteId = source.siteId;
            this.active = source.active;
            this.name = source.name;
            this.description = source.description;
            this.sort = source.sort;
            this.extra = source.extra;
        }

        #region Interctions with entities

        /// <summary>
        /// Загружает поля сущности.
        /// </summary>
        public void Read()
        {
            // After the lookup, siteId is taken from the entity, which is the one that was
            // searched for or created with this site.
            EnsureEntity();
            this.active = this.entity.Active;
            this.siteId = this.entity.SiteId;

            // An empty stored name means the display name is used, the counterpart of Save storing
            // an empty name.
            this.name = !string.IsNullOrEmpty(this.entity.Name) ? this.entity.TextEncoder.Decode(this.entity.Name) : ServiceDisplayName;
            this.description = this.entity.TextEncoder.Decode(this.entity.Description);

            this.extra = this.entity.Extra;
            this.sort = this.entity.Sort;

            // Runs last, after the common fields are set.
            this.ReadSettingsXml(this.entity.SettingsXml);
        }

        /// <summary>
        /// Сохранение доставки в сущность
        /// </summary>
        public void Save()
        {
            EnsureEntity();
            this.entity.Active = this.active;
            // If Name equals ServiceDisplayName (ordinal, case-sensitive), an empty name is
            // stored, and a later Read fills in whatever the display name is then. Any other name
            // is stored as it stands.
            this.entity.Name = !string.Equals(this.name, this.ServiceDisplayName) ? this.name : string.Empty;
            this.entity.Description = this.description;
            this.entity.Extra = this.extra;
            this.entity.Sort = this.sort;

            // The settings are written before entity.Save, so one Save stores the common fields
            // and the settings together.
            this.entity.SettingsXml = this.WriteSettingsXml();

            this.entity.Save();
        }

        /// <summary>
        /// Удаление dоставки через сущность.
        /// </summary>
        public void Delete()
        {
            // For a config with no stored record, the entity deleted is the one EnsureEntity has
            // just made.
            EnsureEntity();
            this.entity.Delete();
        }

        #endregion

        #region BXSaleDeliveryServiceInfo

        // Название службы.
        public virtual string ServiceDisplayName { get { return this.ServiceName; } }

        //Описание
        public virtual string ServiceDescriptionHtml
        {
            get
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
