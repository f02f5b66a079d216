using System.Collections.Generic;

namespace Nordenex.Security
{
	/// <summary>
	/// Names of file operations used as rule types in authorization.config. Comparisons elsewhere
	/// ignore case.
	/// </summary>
	public static class BXFileOperation
	{
		public const string View = "View"; //Просмотр файла и (если директория) просмотр всех файлов и поддиректорий директории
		public const string List = "List"; //Видеть файл в списке объектов директории (если выключено - не будет виден при просмотре или просто зайти, даже в административном режиме)
		public const string Security = "Security"; //изменение security-настроек файла
		public const string WriteDirectory = "WriteDirectory"; //добавление поддиректории
		public const string WriteExecutable = "WriteExecutable"; //создание исполняемых файлов (удаление и переименование - не проверяется)
		public const string WriteNonExecutable = "WriteNonExecutable"; //создание неисполняемых файлов
		public const string UploadExecutable = "UploadExecutable"; //закачка исполняемых файлов
		public const string UploadNonExecutable = "UploadNonExecutable"; //закачка неисполняемых файлов
		public const string ReadExecutable = "ReadExecutable"; //чтение исходного кода исполняемых файлов
		public const string ReadNonExecutable = "ReadNonExecutable"; //чтение исходного кода неисполняемых файлов

		public static string[] Operations
		{
			get
			{
				// A new array is returned on each call, so callers may modify it.
				return new string[] { View, List, Security, WriteDirectory, WriteExecutable, WriteNonExecutable, UploadExecutable, UploadNonExecutable, ReadExecutable, ReadNonExecutable };
			}
		}
	}
}
