using System;
using System.Web.UI;

namespace Nordenex.Services.Rating
{
    #region BXRatingComponentInfo class
    /// <summary>
    /// Представляет информацию о компоненте, предоставляющем поддержку оценки некоторой сущности в системе.
    /// </summary>
    public class BXRatingComponentInfo
    {
        private BXRatableEntityTypeInfo[] supportedTypeInfos;
        private BXTypeInfo typeInfo;
        private int sort;
        private string descriptionHtml = string.Empty;
        
        /// <summary>
        /// Инициализирует экземпляр класса.
        /// </summary>
        /// <param name="typeInfo">Информация о типе компонента.</param>
        /// <param name="supportedTypeInfos">Информация о типах сущностей, которые поддерживает данный компонент.</param>
        public BXRatingComponentInfo(BXTypeInfo typeInfo, BXRatableEntityTypeInfo[] supportedTypeInfos)
        {
            if (typeInfo == null)
            {
                throw new ArgumentNullException("typeInfo");
            }
            this.typeInfo = typeInfo;
            // A null list becomes an empty array, so SupportedTypeInfos never returns null.
            this.supportedTypeInfos = supportedTypeInfos ?? new BXRatableEntityTypeInfo[0];
        }

        /// <summary>
        /// Инициализирует экземпляр класса.
        /// </summary>
        /// <param name="typeInfo">Информация о типе компонента.</param>
        /// <param name="supportedTypeInfos">Информация о типах сущностей, которые поддерживает данный компонент.</param>
        /// <param name="descriptionHtml">HTML-описание компонента. Будет использоваться при редактировании настроек формы или комплекса оценки.</param>
        /// <param name="sort">Сортировка.</param>
        public BXRatingComponentInfo(BXTypeInfo typeInfo, BXRatableEntityTypeInfo[] supportedTypeInfos, string descriptionHtml, int sort)
            : this(typeInfo, supportedTypeInfos)
        {
            // A null description becomes an empty string, and a negative sort value is clamped to
            // 0, so Sort is never below zero.
            this.descriptionHtml = descriptionHtml ?? String.Empty;
            this.sort = sort > 0 ? sort : 0;
        }

        /// <summary>
        /// Возвращает информацию о всех типах, которые поддерживает данный компонент.
        /// </summary>
        public BXTypeInfo[] SupportedTypeInfos { get { return this.supportedTypeInfos; } }

        /// <summary>
        /// Возвращает информацию о типе данного компонента.
        /// </summary>
        public BXTypeInfo TypeInfo { get { return this.typeInfo; } }
        /// <summary>
        /// Возвращает HTML-описание компонента.
        /// </summary>
        public string DescriptionHtml { get { return this.descriptionHtml; } }

        /// <summary>
        /// Возвращает сортировку в интерфейсе для удобства просмотра комплекса оценки.
        /// </summary>
        public int Sort { get { return this.sort; } }
    }
    #endregion
}
