using System;
using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	/// <summary>
	/// Задает режим распространения сообщения.
	/// </summary>
	public enum BXBlogPostVisibilityMode : byte
	{
		/// <summary>Всем.</summary>
		Everyone = 1,

		/// <summary>Всем зарегистрированным.</summary>
		Registered = 2,

		/// <summary>Только друзьям.</summary>
		Friends = 3,

		/// <summary>Только автору.</summary>
		Author = 4
	}

	/// <summary>
	/// Задает режим разрешения добавления комментантариев текущего пользователю.
	/// </summary>
	public enum BXBlogAddCommentPermission : byte
	{
		/// <summary>Всем.</summary>
		Everyone = 1,

		/// <summary>Всем зарегистрированным.</summary>
		Registered = 2,

		/// <summary>Только друзьям.</summary>
		Friends = 3,

		/// <summary>Никому.</summary>
		NoOne = 4

	}

	/// <summary>
	/// Задает вариант модерирования (премодерирования) комментантариев.
	/// </summary>
	public enum BXBlogCommentApproval : byte
	{
		/// <summary>Комментарии не проходят премодерацию.</summary>
		None = 1,
		/// <summary>Все анонимные комментарии проходит премодерацию.</summary>
		Anonymous = 2,
		/// <summary>Комментарии пользователей, которые не входят к друзьям модератора проходит премодерацию.</summary>
		NotFriends = 3,
		/// <summary>Все комментарии проходит премодерацию.</summary>
		Everything = 4
	}

	/// <summary>
	/// Задает тип текста сообщения.
	/// </summary>
	public enum BXBlogPostContentType
	{
		/// <summary>
		/// No explicit values, so BBCode is 0 and FilteredHtml is 1; reordering changes stored
		/// numbers.
		/// </summary>
		BBCode,
		FilteredHtml
	}

	/// <summary>
	/// Задает режим модерации комментариев.
	/// </summary>
	public enum BXBlogCommentModerationMode
	{
		/// <summary>Неопределено.</summary>
		Undefined = 0,
		/// <summary>Опубликовать все комментарии.</summary>
		All,
		/// <summary>Опубликовать комментарии по заданному фильтру.</summary>
		Filter

	};	

	/// <summary>
	/// Задает режим разрешения доступных операций с сообщением.
	/// </summary>
	[Flags]
	public enum BXBlogPostFlags
	{
		/// <summary>
		/// Values are distinct bits and may be combined, e.g. EnableComments | FromSyndication is
		/// 6.
		/// </summary>
		None = 0,
		EditSourceCode = 1,
		EnableComments = 2,
		FromSyndication = 4
	};

	/// <summary>
	/// Nothing is 0, so a default-initialised field means no content is indexed.
	/// </summary>
	public enum BXBlogIndexContentMode
	{
		Nothing = 0,
		All = 1,
		TagsOnly = 2
	}

	/// <summary>
	/// Failures are negative and None is 0, so any result below zero means the import did not
	/// succeed.
	/// </summary>
	public enum BXBlogSyndicationError
	{
		None = 0,
		General = -1,
		BlogIsNotFound = -2,
		BlogIsNotActive = -3,
		FeedUrlIsNotFound = -4,
		BlogSyndicationIsNotFounnd = -5,
		BlogSyndicationIsDisabled = -6,
		FeedCreationFailed = -7,
		FeedIsEmpty = -8,
		ChannelIsEmpty = -9,
		PostSavingFailed = -10,
		PostSyndicationSavingFailed = -11,
		/// <summary>
		/// ThreadAborted sits apart at -128, outside the run from -1 to -11.
		/// </summary>
		ThreadAborted = -128
	}

	/// <summary>
	/// Values start at 1, so a zero value matches no named mode.
	/// </summary>
	internal enum NestedSetsSynchronizationMode : byte
	{
		Addition    = 1,
		Deletion    = 2,
		Modification =3
	}
}
