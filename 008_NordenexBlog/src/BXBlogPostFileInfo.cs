using System;
using System.Web;

namespace Nordenex.Blog
{
    /// <summary>
    /// Represents information about file path. It determins folder and name.
    /// It's not thread safe.
    /// </summary>
    public class BXBlogPostFileInfo
    {
        #region Properties
        private string _folder = String.Empty;
        private string _fileName = String.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BXBlogPostFileInfo"/> class.
        /// </summary>
        public BXBlogPostFileInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXBlogPostFileInfo"/> class.
        /// </summary>
        public BXBlogPostFileInfo(string folder, string fileName)
        {
            _folder = folder;
            _fileName = fileName;
        }

        /// <summary>
        /// Sets file folder and name using complete virtual path.
        /// </summary>
        /// <param name="filePath">Complete file virtual path. Must not be null.</param>
        /// <param name="rootFolderPath">Virtual path of root folder for the folder. If file not belongs to the root folder then it's ignored. May be null</param>
        public void SetByVirtualPath(string filePath, string rootFolderPath)
        {
            // Проверка аргументов
            if (String.IsNullOrEmpty(filePath))
            {
                _folder = String.Empty;
                _fileName = String.Empty;
                return;
            }

            // Paths are reduced to app-relative form before comparing with the root, so both sides
            // use the same notation.
            string path = filePath;

            // Приводим путь к виду относительно приложения
            if (!String.IsNullOrEmpty(rootFolderPath) && VirtualPathUtility.IsAbsolute(path))
                path = VirtualPathUtility.ToAppRelative(path);

            // Начинаем подсчитывать от корня сайта, поэтому убираем корневую папку
            if (!String.IsNullOrEmpty(rootFolderPath))
            {
                string root = rootFolderPath;

                // Приводим путь к виду относительно приложения
                if (VirtualPathUtility.IsAbsolute(root))
                    root = VirtualPathUtility.ToAppRelative(root);

                // Пропускаем все что после корневой папки
                if (path.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
                    path = path.Substring(root.Length);
            }
            else
            {
                // Пропускам все что до окончания имени корневой папки приложения.
                // Это преобразует виртуальный путь файла "/EzineArticleEditor/folder/file.aspx" в
                // "/folder/file.aspx"
                if (path.StartsWith(HttpRuntime.AppDomainAppVirtualPath))
                    path = path.Substring(HttpRuntime.AppDomainAppVirtualPath.Length);
            }

            // Пропускам / что были перед корневой папкой
            if (path.StartsWith("/", StringComparison.Ordinal))
                path = path.Substring(1);

            // Теперь получаем конечную папку и завершающее имя
            int lastSlash = path.LastIndexOf("/");

            // Folder must be set, otherwise the file belongs to the root
            if (lastSlash >= 0)
            {
                _folder = path.Substring(0, lastSlash);
                _fileName = path.Substring(lastSlash + 1);
            }
            else
            {
                _folder = String.Empty;
                _fileName = path;
            }
        }

        /// <summary>
        /// Gets and set folder path.
        /// It's relative to the root or absolute if special option was used for <see cref="SetByVirtualPath"/>
        /// </summary>
        public string Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }

        /// <summary>
        /// Gets and sets file name.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        #endregion
    }
}
