/*
 * Keeps cached values as XML files on disk, one folder per key under ~/nordenex/cache and the
 * caller's subfolder, for use through IBXCache. Insert serializes the value with BXASerializer,
 * attaches its expiration data and writes a new file named by time. Get and GetList read the
 * newest file in the folder, delete older ones, check expiration and only then deserialize.
 * Expired or removed entries have their files deleted and, when tag caching is enabled, their tag
 * scope unregistered through BXTagCachingManager. The caller name chosen at construction becomes a
 * subfolder, so instances built for different callers keep separate key spaces.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Web.Caching;

using System.IO;
using System.Xml.Serialization;
using System.Web;
using System.Web.Hosting;

using System.Collections;
using System.Globalization;

using Nordenex.IO;
using Nordenex.Services.Text;

namespace Nordenex.Services
{
    public class BXFileCache : IBXCache, IEnumerable
    {
        ///<summary>Absolute Expirationataype</summary>
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        ///<summary>Sliding Expiration datatype</summary>
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

        /// <summary>
        /// Every written file gets this suffix, but reads take all files in the key folder without
        /// filtering by it.
        /// </summary>
        protected const string fileExtPostfix = ".cache";
        /// <summary>
        /// Virtual root shared by every instance. RemoveAll clears everything below it, whatever
        /// the caller folder.
        /// </summary>
        protected string basedir;
        /// <summary>
        /// Caller subfolder under basedir, already reduced to lowercase letters, digits and '-'. It
        /// is empty for the parameterless constructor, so keys then sit directly under the root.
        /// </summary>
        protected string startdir;

        /// <summary>
        /// Guards the type-to-folder-name map shared through the application memory cache, because
        /// a Dictionary must not be written while other threads read it.
        /// </summary>
        static object callerSync = new object();

        /// <summary>
        /// Per-thread flag. When it is set, ValidateFCEntry rejects every entry read on this
        /// thread, so each Get deletes what it finds. Other threads are unaffected.
        /// </summary>
        [ThreadStatic]
        private static bool requiresCacheReset = false;

        public BXFileCache()
        {
            // Relative to the application root. It is mapped to a physical folder through
            // HostingEnvironment.MapPath on each access.
            this.basedir = "~/nordenex/cache";
            this.startdir = string.Empty;
        }
        public BXFileCache( string caller ) : this()
        {
            // The name is cleaned by PrepareCallerName, so "Forum_Topics" becomes the folder
            // "forum-topics".
            startdir = PrepareCallerName( caller );
        }
        /// <summary>
        /// Derives the folder from the type's short Name, not its namespace. Two types with the
        /// same Name in different namespaces therefore share a folder.
        /// </summary>
        public BXFileCache( Type caller )
            : this()
        {
            string callerName = null;

            // The map sits in the application memory cache with a 5-minute sliding expiration and
            // low priority, so it can vanish. A missing map only means names are computed again.
            Dictionary<Type, string> callerCache = BXCacheManager.MemoryCache.Application.Get( "BX_MAIN_FILE_CACHE_CALLER_TYPES" ) as Dictionary<Type, string>;

            if( callerCache != null )
            {
                // Read under the lock, since another thread may be adding to the map.
                lock( callerSync )
                    callerCache.TryGetValue( caller, out callerName );
            }

            // Double-checked: the map and the name are read again under the lock, because another
            // thread may have created the map or added this type since the first read.
            if( callerName == null )
            {
                lock( callerSync )
                {
                    if( callerCache == null )
                        callerCache = BXCacheManager.MemoryCache.Application.Get( "BX_MAIN_FILE_CACHE_CALLER_TYPES" ) as Dictionary<Type, string>;

                    if( callerCache != null )
                    {
                        callerCache.TryGetValue( caller, out callerName );
                    }

                    if( callerName == null )
                    {
                        callerName = PrepareCallerName( caller.Name );
                        if( callerCache == null )
                        {
                            callerCache = new Dictionary<Type, string>();
                            BXCacheManager.MemoryCache.Application.Insert("BX_MAIN_FILE_CACHE_CALLER_TYPES", callerCache, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes( 5 ), System.Web.Caching.CacheItemPriority.Low, null );
                        }
                        // The map is published before this entry is added. Other threads only read
                        // it under the same lock, so they see either the entry or no entry and
                        // then compute the same name.
                        callerCache[caller] = callerName;
                    }
                }
            }
            startdir = callerName;
        }

        /// <summary>
        /// Lowercases the name, keeps ASCII letters and digits, turns '-' and '_' into '-', and
        /// drops every other character. For example, "My_Module.Core" becomes "my-modulecore", and
        /// null or "" give an empty folder name.
        /// </summary>
        static string PrepareCallerName( string sorceCallerName )
        {
            if( string.IsNullOrEmpty( sorceCallerName ) )
                return string.Empty;

            string str = sorceCallerName.ToLowerInvariant();

            StringBuilder res = new StringBuilder();
            for( int i = 0; i < str.Length; i++ )
            {
                if( ( str[i] >= 'a' && str[i] <= 'z' ) ||
                    ( str[i] >= '0' && str[i] <= '9' )
                        )
                {
                    res.Append( str[i] );
                }
                else if( str[i] == '-' || str[i] == '_' )
                    res.Append( '-' );
            }
            return res.ToString();
        }

        internal static bool RequiresCacheReset
        {
            get { return requiresCacheReset; }
            set { requiresCacheReset = value; }
        }

        /// <summary>
        /// Возвращает физический путь к папке, в которой храниться кэш для данного ключа.
        /// </summary>
        public virtual DirectoryInfo GetNodePathByName( string key )
        {
            // Returns null rather than throwing when the key is empty or contains a rejected
            // character. Add and Insert(key, entry) turn that null into an exception.
            string virtPath = GetVirtualPathByKey( key );
            if( virtPath.Length <= 0 )
                return null;

            return new DirectoryInfo( HostingEnvironment.MapPath( virtPath ) );
        }

        /// <summary>
        /// По ключу кэширования возвращает виртуальный путь к папке кэша.
        /// </summary>
        public virtual string GetVirtualPathByKey( string key )
        {
            // An empty path is the signal for an unusable key. Get, GetList and Insert throw on
            // it, while Exists and Remove return false or null.
            if( string.IsNullOrEmpty( key ) )
                return string.Empty;

            // Key segments split on '.' become folders; for example "News.List" maps to
            // ~/nordenex/cache/{startdir}/news/list.
            string[] path = key.Split( new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries );

            StringBuilder result = new StringBuilder( key.Length );
            for( int i = 0; i < path.Length; i++ )
            {
                if( !BXStringUtility.IsNullOrTrimEmpty( path[i] ) )
                {
                    // Segments are trimmed and lowercased, so " News" and "news" name the same
                    // folder.
                    string tmp = path[i].Trim().ToLowerInvariant();
                    for( int j = 0; j < tmp.Length; j++ )
                    {
                        // Any character other than a-z, 0-9 or '-' rejects the whole key instead
                        // of being dropped as in PrepareCallerName. So "blog.my_post" maps to
                        // nothing, and characters such as '/', '\' or ':' never reach the path.
                        if( tmp[j] < 'a' || tmp[j] > 'z' )
                        {
                            if( tmp[j] < '0' || tmp[j] > '9' )
                            {
                                if( tmp[j] != '-' )
                                    return string.Empty;
                            }
                        }
                    }
                    // Segments are joined with '/' into nested folders below basedir and startdir.
                    if( result.Length != 0 )
                        result.Append( "/" );
                    result.Append( tmp );
                }
            }

            // A key made only of dots or blank segments, such as "..", also yields an empty path.
            if( result.Length == 0 ) return string.Empty;
            // Each base needs a trailing slash before Combine. Otherwise Combine resolves against
            // the parent and replaces the last folder name instead of appending to it.
            return VirtualPathUtility.Combine( VirtualPathUtility.AppendTrailingSlash( VirtualPathUtility.Combine( VirtualPathUtility.AppendTrailingSlash( this.basedir ), this.startdir ) ), result.ToString() );
        }

        public virtual string GetTagCachingScopeKey( string sourceKey )
        {
            if(string.IsNullOrEmpty( sourceKey ))
                return string.Empty;

            // The scope key is the key's virtual folder with a trailing slash. Get, GetList and
            // Remove pass it to UnregisterFileCacheTags when an entry is dropped.
            return VirtualPathUtility.AppendTrailingSlash( GetVirtualPathByKey( sourceKey ) );
        }

        /// <summary>
        /// Metod used to remove specified filecache entry from disk.
        /// </summary>
        private bool RemoveFCEntryFromDisk( DirectoryInfo dir )
        {
            // Deletes only the files directly in the folder. The folder itself and any nested key
            // folders stay, so Exists(key) still returns true afterwards.
            if( dir.Exists )
            {
                try
                {
                    // The first file that fails to delete ends the loop, and the remaining files
                    // stay until a later read or removal.
                    foreach( FileInfo info in dir.GetFiles() )
                    {
                        info.Delete();
                    }
                }
                catch( System.IO.IOException )
                {
                }
                catch( Exception ex )
                {
                    BXLogService.LogAll( ex, 0, BXLogMessageType.Warning, "BXFileCache2: RemoveFCEntryFromDisk" );
                }
                // True means the folder existed, not that every file was deleted.
                return true;
            }
            return false;
        }

        private void WriteFCEntryToDisk( DirectoryInfo dir, BXASerializer.SerializationResult fce )
        {
            // The name is the current time in units of 1,000,000 ticks (0.1 second), as 16 hex
            // digits, so names sort in time order. For example, Ticks 10,000,000,000 gives 10000,
            // hex "2710", and the file "0000000000002710.cache".
            string name = ( DateTime.Now.Ticks / 1000000 ).ToString( "X" ).PadLeft( 16, '0' ) + fileExtPostfix;
            string path = System.IO.Path.Combine( dir.FullName, name );

            try
            {
                dir.Create();
                // Two inserts for the same key within the same 0.1 second produce the same name.
                // The second one is then not written, so the first value stays.
                if( File.Exists( path ) == false )
                {
                    // FileShare.None keeps readers out while the file is written. A reader that
                    // meets the lock gets an IOException and falls back to an older file.
                    using( FileStream fs = new FileStream( path, FileMode.Create, FileAccess.Write, FileShare.None ) )
                    {
                        using( StreamWriter sw = new StreamWriter( fs, Encoding.UTF8 ) )
                        {
                            XmlSerializer xs = new XmlSerializer( typeof( BXASerializer.SerializationResult ) );
                            xs.Serialize( sw, fce );
                        }
                    }

                    return;
                }


            }
            catch( System.IO.IOException )
            {

            }
            catch( Exception ex )
            {
                // IOExceptions are dropped without logging and any other error is logged. In both
                // cases the value is simply not cached.
                BXLogService.LogAll( ex, 0, BXLogMessageType.Warning, "BXFileCache2: Write" );
            }
            return;
        }

        private BXASerializer.SerializationResult ReadFCEntryFromDisk( DirectoryInfo dir )
        {
            if( !dir.Exists ) return null;

            // Name order equals time order because of the fixed-width hex names from
            // WriteFCEntryToDisk.
            FileInfo[] files = dir.GetFiles();
            Array.Sort<FileInfo>( files, delegate( FileInfo a, FileInfo b )
            {
                return a.Name.CompareTo( b.Name );
            }
            );
            long SerializedSize = 0;
            DateTime fileTime = DateTime.Now;
            object o = null;
            //now read first usable file
            int i = files.Length - 1;
            // Walks from the newest file down. A file that cannot be opened with an IOException is
            // skipped in favour of the next older one.
            for( ; i >= 0; i-- )
            {
                FileInfo fi = files[i];

                try
                {
                    // The access time is captured before it is updated below, so the entry carries
                    // the time of the previous read, which the sliding check uses.
                    fileTime = fi.LastAccessTime;
                    using( FileStream fs = fi.Open( FileMode.Open, FileAccess.Read, FileShare.Read ) )
                    using( StreamReader sr = new StreamReader( fs, Encoding.UTF8 ) )
                    {
                        SerializedSize = fs.Length;
                        XmlSerializer xs = new XmlSerializer( typeof( BXASerializer.SerializationResult ) );


                        o = xs.Deserialize( sr );
                    }
                    try
                    {
                        // Touching the access time on each successful read is what keeps a
                        // sliding-expiration entry alive. A failure to set it is ignored.
                        fi.LastAccessTime = DateTime.Now;
                    }
                    catch { }
                    break;
                }
                catch( System.IO.IOException )
                {
                    //don't log this either            
                    continue;
                }
                catch( Exception ex )
                {
                    // Any other error, such as malformed XML, ends the search with no result. That
                    // file is kept, but older files are still deleted below.
                    BXLogService.LogAll( ex, 0, BXLogMessageType.Warning, "BXFileCache: Read" );
                }
                break;
            }
            //delete all left files in _dir
            i--;
            // Deletes every file older than the one read or the one that failed, so a folder
            // normally holds one file after a read. If every file threw IOException, i is already
            // below zero and nothing is deleted.
            for( ; i >= 0; i-- )
            {
                try
                {
                    files[i].Delete();
                }
                catch {; }
            }

            if( o == null ) return null;
            BXASerializer.SerializationResult fce = o as BXASerializer.SerializationResult;
            if( fce == null )
                return null;

            // Size and access time come from the file on disk, not from the XML, and are filled in
            // after deserialization.
            fce.Restriction.PhysicalSize = SerializedSize;
            fce.Restriction.LastAccessTime = fileTime;
            fce.Meta.ReSyncMapper();
            return fce;
        }

        protected virtual bool ValidateFCEntry( BXASerializer.SerializationResult entry )
        {
            // Checked before expiration, so a thread with the reset flag set treats every entry as
            // stale.
            if( RequiresCacheReset )
                return false;

            // Expirations are compared as strings. Any value other than the string form of
            // DateTime.MaxValue is parsed with the invariant culture and compared with the current
            // local time.
            if( entry.Restriction.AbsoluteExpiration != NoAbsoluteExpiration.ToString( CultureInfo.InvariantCulture.DateTimeFormat ) )
            {
                DateTime ttl = DateTime.Parse( entry.Restriction.AbsoluteExpiration, CultureInfo.InvariantCulture.DateTimeFormat );
                DateTime now = DateTime.Now;
                if( now.CompareTo( ttl ) > 0 )
                {
                    return false;   //expired, cleanup and recreate
                }
            }
            else if( entry.Restriction.SlidingExpiration != NoSlidingExpiration.ToString() )
            {
                // Sliding expiration is only checked when no absolute expiration is set. For
                // example, 00:10:00 with a last access at 12:00 makes the entry invalid after
                // 12:10.
                TimeSpan ttl = TimeSpan.Parse( entry.Restriction.SlidingExpiration );
                DateTime tim = entry.Restriction.LastAccessTime.Add( ttl );
                if( DateTime.Now.CompareTo( tim ) > 0 )
                {
                    return false;   //expired, cleanup and recreate
                }
            }

            return true;
        }


        /// <summary>
        /// Returns the existing value if the key holds a valid entry; otherwise inserts and returns
        /// null.
        /// </summary>
        public object Add( string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback )
        {
            DirectoryInfo dir = GetNodePathByName( key );
            if( dir == null )
                throw new ArgumentOutOfRangeException( "Key generates empty path" );

            if( dir.Exists )
            {
                // A folder left without a valid entry (removed or expired) takes the new value.
                object existing = Get( key );
                if( existing != null )
                    return existing;
            }
            // A stored null value also counts as absent, so Add overwrites it and returns null.
            Insert( key, value, dependencies, absoluteExpiration, slidingExpiration, priority, onRemoveCallback );
            return null;
        }

        public bool Exists( string key )
        {
            string virtPath = GetVirtualPathByKey( key );
            if( virtPath.Length <= 0 )
                return false;

            // Only checks that the key's folder exists, without reading or validating an entry. It
            // returns true for expired or removed entries, whose folders are left in place.
            return Directory.Exists( HostingEnvironment.MapPath( virtPath ) );
        }

        public object Get( string key )
        {
            // Throws for a key that maps to no folder, whereas Exists and Remove return false or
            // null for such a key.
            string virtualPath = GetVirtualPathByKey( key );
            if( virtualPath.Length == 0 )
                throw new ArgumentOutOfRangeException( "Key generates empty path" );

            DirectoryInfo dir = new DirectoryInfo( HostingEnvironment.MapPath( virtualPath ) );

            BXASerializer.SerializationResult fce = ReadFCEntryFromDisk( dir );
            if( fce != null )
            {
                // Validation runs before the payload is deserialized, so expired entries are never
                // turned back into objects.
                if( !ValidateFCEntry( fce ) )
                {
                    RemoveFCEntryFromDisk( dir );
                    if( BXTagCachingManager.IsTagCachingEnabled() )
                    {
                        BXTagCachingManager.UnregisterFileCacheTags( null, new string[] { GetTagCachingScopeKey( key ) } );
                    }
                    return null;
                }

                // The serializer yields an array. Get returns only its first element, while
                // GetList returns the whole array.
                object[] oo = ( new BXASerializer() ).Deserialize( fce );
                fce = null;
                if( oo != null && oo.Length > 0 )
                    return oo[0];
            }
            return null;
        }

        /// <summary>
        /// Follows the same read, validate and cleanup path as Get, but returns every deserialized
        /// object.
        /// </summary>
        public object[] GetList( string key )
        {
            string virtualPath = GetVirtualPathByKey( key );
            if( virtualPath.Length == 0 )
                throw new ArgumentOutOfRangeException( "Key generates empty path" );

            DirectoryInfo dir = new DirectoryInfo( HostingEnvironment.MapPath( virtualPath ) );
            BXASerializer.SerializationResult fce = ReadFCEntryFromDisk( dir );
            if( fce != null )
            {
                if( !ValidateFCEntry( fce ) )
                {
                    RemoveFCEntryFromDisk( dir );
                    if( BXTagCachingManager.IsTagCachingEnabled() )
                    {
                        BXTagCachingManager.UnregisterFileCacheTags( null, new string[] { GetTagCachingScopeKey( key ) } );
                    }
                    return null;   //expired, cleanup and recreate
                }
                return ( new BXASerializer() ).Deserialize( fce );
            }
            return null;
        }

        /// <summary>
        /// The shorter overloads default to no dependencies, no expiration, Normal priority, no
        /// callback and no tag scope.
        /// </summary>
        public void Insert( string key, object value )
        {
            Insert( key, value, null );
        }

        public void Insert( string key, object value, CacheDependency dependencies )
        {
            Insert( key, value, dependencies, BXFileCache.NoAbsoluteExpiration, BXFileCache.NoSlidingExpiration );
        }

        public void Insert( string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration )
        {
            Insert( key, value, dependencies, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, null );
        }

        public void Insert( string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback )
        {
            Insert( key, value, dependencies, absoluteExpiration, slidingExpiration, priority, onRemoveCallback, null );
        }
        public void Insert( string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback, BXTagCachingScope scope )
        {
            string virtualPath = GetVirtualPathByKey( key );
            if( virtualPath.Length == 0 )
                throw new ArgumentOutOfRangeException( "Key generates empty path" );

            DirectoryInfo dir = new DirectoryInfo( HostingEnvironment.MapPath( virtualPath ) );
            BXASerializer.SerializationResult res = new BXASerializer.SerializationResult( new BXASerializer() );
            // The value is serialized before anything is written. The restriction then stores
            // expirations as strings in the same formats ValidateFCEntry compares against.
            res.Serialize( value );

            res.Name = key;
            res.Restriction = new BXFCRestriction( key, absoluteExpiration.ToString( CultureInfo.InvariantCulture.DateTimeFormat ), slidingExpiration.ToString(), priority );
            res.Restriction.refData = res;
            this.WriteFCEntryToDisk( dir, res );
            // Tags are registered only when a scope is passed and tag caching is enabled. The disk
            // write happens regardless.
            if( BXTagCachingManager.IsTagCachingEnabled() && scope != null )
            {
                BXTagCachingManager.RegisterFileCacheTags( scope );
            }
        }

        /// <summary>
        /// Stores an already serialized entry, renaming it and its restriction to this key. An
        /// entry without a restriction gets no expiration and Normal priority. No tags are
        /// registered here.
        /// </summary>
        public void Insert( string key, BXASerializer.SerializationResult entry )
        {
            if( entry == null )
                return;
            
            DirectoryInfo dir = GetNodePathByName( key );
            if( dir == null )
                throw new ArgumentOutOfRangeException( "Key generates empty path" );

            entry.Name = key;
            if( entry.Restriction == null )
                entry.Restriction = new BXFCRestriction( key, NoAbsoluteExpiration.ToString( CultureInfo.InvariantCulture.DateTimeFormat ), NoSlidingExpiration.ToString(), CacheItemPriority.Normal );
            else
                entry.Restriction.Name = key;

            entry.Restriction.refData = entry;
            WriteFCEntryToDisk( dir, entry );
        }

        public object Remove( string key )
        {
            if( string.IsNullOrEmpty( key ) )
                return null;
            // An invalid key returns null here instead of throwing as Get would.
            string virtualPath = GetVirtualPathByKey( key );
            if( virtualPath.Length == 0 )
                return null;

            // The value is read first so it can be returned. Get may already delete an expired
            // entry and return null.
            object rval = Get( key );

            DirectoryInfo dir = new DirectoryInfo( HostingEnvironment.MapPath( virtualPath ) );
            if( dir != null )
            {
                // Deletes the files but leaves the folder, then unregisters the key's tag scope
                // when tag caching is enabled.
                RemoveFCEntryFromDisk( dir );
                if( BXTagCachingManager.IsTagCachingEnabled() )
                {
                    BXTagCachingManager.UnregisterFileCacheTags( null, new string[] { GetTagCachingScopeKey( key ) } );
                }
            }
            return rval;
        }

        /// <summary>
        /// Clears everything under a key prefix for this caller. For example, "news" wipes
        /// news/list and every other key below news.
        /// </summary>
        public int RemoveGroup( string group )
        {
            if( string.IsNullOrEmpty( group ) )
                return 0;

            string[] parts = group.Split( new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries );

            StringBuilder path = new StringBuilder();

            if( parts == null )
                return 0;

            for( int i = 0; i < parts.Length; i++ )
            {
                path.Append( "/" );
                string dir = parts[i].ToLowerInvariant();
                for( int j = 0; j < dir.Length; j++ )
                {
                    // Unlike GetVirtualPathByKey, a disallowed character throws
                    // InvalidOperationException. Segments are not trimmed, so " news" fails.
                    if( dir[j] < 'a' || dir[j] > 'z' )
                    {
                        if( dir[j] < '0' || dir[j] > '9' )
                        {
                            if( dir[j] != '-' )
                            {
                                throw new InvalidOperationException( "Security error for path element: " + dir );
                            }
                        }
                    }

                }
                path.Append( dir );
            }

            string virtPath = BXPath.Combine( new string[] { basedir, startdir, path.ToString() } );
            // A second guard: the combined path must not contain ".." and must still contain
            // basedir.
            if( virtPath.IndexOf( ".." ) > -1 ||
                virtPath.Replace( '\\', '/' ).IndexOf( basedir.Replace( '\\', '/' ) ) < 0
                )
            {
                throw new InvalidOperationException( "Security error for path: " + virtPath );
            }

            virtPath = BXPath.ToPhysicalPath( virtPath );

            try
            {
                // A missing folder counts as already removed.
                if( Directory.Exists( virtPath ) == false ) //already deleted
                    return 0;// w/o exceptions

                // Deletes the group's contents but not the group folder itself. Errors are logged
                // and swallowed.
                RemoveAllIn( virtPath );
            }
            catch( Exception e )
            {
                BXLogService.LogAll( e, 0, BXLogMessageType.Warning, "BXFileCache: RemoveGroup" );
            }

            // The result is 0 whether or not anything was deleted.
            return 0;

        }

        public void RemoveAll()
        {
            try
            {
                // Clears the whole basedir, including other callers' subfolders, not just this
                // instance's startdir. A missing root raises an error that is logged.
                string path = BXPath.ToPhysicalPath( basedir );
                RemoveAllIn( path );
            }
            catch( Exception e )
            {
                BXLogService.LogAll( e, 0, BXLogMessageType.Warning, "BXFileCache: Remove All" );
            }
            return;
        }

        protected void RemoveAllIn( string path )
        {
            // Subfolders are removed recursively and top-level files are deleted, but path itself
            // remains. The first failure ends the method with an exception for the caller to
            // handle.
            string[] dirs = Directory.GetDirectories( path );
            string[] files = Directory.GetFiles( path );

            foreach( string directory in dirs )
            {
                Directory.Delete( directory, true );
            }
            foreach( string file in files )
            {
                File.Delete( file );
            }
        }

        #region IBXCache Members
        public IBXCache<T> GetTyped<T>()
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public int Count
        {
            get { throw new Exception( "The method or operation is not implemented." ); }
        }

        public bool SetCacheOpt( string option, object value )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public object GetCacheOpt( string option )
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        public long EffectivePercentagePhysicalMemoryLimit
        {
            get { throw new Exception( "The method or operation is not implemented." ); }
        }

        public long EffectivePrivateBytesLimit
        {
            get { throw new Exception( "The method or operation is not implemented." ); }
        }

        public object this[string key]
        {
            // Reading throws for an unusable key, like Get.
            get
            {
                return Get( key );
            }
            set
            {
                // Writing stores the value with no expiration and Normal priority.
                Insert( key, value );
            }
        }

        /// <summary>
        /// Получает имя кэша, с помощью которого можно получить доступ к объекту Cache.
        /// </summary>
        public string CacheID
        {
            get
            {
                // A fixed identifier, the same for every instance whatever its caller folder.
                return "BXFileCache2";
            }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            throw new Exception( "The method or operation is not implemented." );
        }

        #endregion
    }
}
