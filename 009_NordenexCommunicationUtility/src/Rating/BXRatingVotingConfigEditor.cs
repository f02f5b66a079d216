namespace Nordenex.CommunicationUtility.Rating
{
	using Nordenex.Services.Rating;


	/// <summary>
	/// <para>Представляет класс интерфейса настройки компонента голосования.</para>
	/// <para>Represents a class of configuration editor for voting component.</para>
	/// </summary>
	///
	/// <typeparam name="TComponent">Тип рейтингового компонента</typeparam>
	/// <typeparam name="TConfig">Тип конфигурации рейтингового компонента</typeparam>
	public class BXRatingVotingConfigEditor<TComponent, TConfig> : BXRatingComponentConfigEditor
		where TComponent: BXRatingComponent<TConfig>
		where TConfig: BXRatingVotingConfig, new()
	{
		/// <summary>
		/// <para>Геттер обобщенной конфигурации, которая будет создана при обращении к нему.</para>
		/// <para>Setter for general-purpose configuration. It is created on getter request.</para>
		/// </summary>
		/// <returns><para>Конфигурация компонента.</para><para>Component configuration.</para></returns>
		public override BXRatingComponentConfig Config
		{
			get
			{
				// The configuration is created on first read, so the getter never returns null.
				return (TConfig)(config ?? (config = new TConfig()));
			}
			set
			{
				// A value of some other config type becomes null through "as", and the next read
				// then builds a fresh TConfig.
				this.config = (value as TConfig);
			}
		}


		#region Private data
		/// <summary>
		/// <para>Кэшированная информация о рейтинговом компоненте. Используется <see cref="Info" />.</para>
		/// <para>Cached rating component information. Used by <see cref="Info" />.</para>
		/// </summary>
		protected BXRatingComponentInfo info;


		/// <summary>
		/// <para>Кэшированная конфигурация.</para>
		/// <para>Cached configuration.</para>
		/// </summary>
		protected TConfig config = null;
		#endregion


		/// <summary>
		/// <para>Геттер информации о компоненте из <see cref="BXRatingManager" />.</para>
		/// <para>Getter for component information from <see cref="BXRatingManager" />.</para>
		/// </summary>
		/// <returns><para>информация о рейтинговом компоненте</para><para>rating component information</para></returns>
		public override BXRatingComponentInfo Info
		{
			get
			{
				// The lookup key is the full type name of TComponent. The result is cached only
				// when it is not null.
				return info ?? (info = BXRatingManager.GetRatingComponentInfo(typeof(TComponent).FullName));
			}
		}


		/// <summary>
		/// Clientside factory for config editor.
		/// </summary>
		/// <returns></returns>
		public override string GetClientSideConstructionScript()
		{
			// The client script refers to Nordenex.RatingVotingConfigEditor and ignores the
			// container argument.
			return "{ construct: function(config, container) { return Nordenex.RatingVotingConfigEditor.create(config); } }";
		}


		/// <summary>
		/// Client side classes for config editor.
		/// </summary>
		/// <returns></returns>
		public override string[] GetClientSideFilePaths()
		{
			// The message file comes before the editor script. Keep this order if the editor reads
			// its messages at load time.
			return new[] {
				"~/nordenex/js/CommunicationUtility/BXRatingVotingConfigEditorMsg.js.aspx",
				"~/nordenex/js/CommunicationUtility/BXRatingVotingConfigEditor.js"
			};
		}
	}


	/// <summary>
	/// <para>Представляет класс интерфейса настройки компонента голосования.</para>
	/// <para>Represents a class of configuration editor for voting component.</para>
	/// </summary>
	public class BXRatingVotingConfigEditor : BXRatingVotingConfigEditor<BXRatingVotingComponent, BXRatingVotingConfig>
	{
	}
}
