/*
 * Downloads a module package from the partner update server and installs it under
 * ~/nordenex/modules, either synchronously or through the Begin/End pair. Both paths share
 * FirstPart, which refuses an already installed module, picks a timestamped temporary file and
 * builds the request parameters. They also share SecondPart, which turns an XML reply into an
 * error and otherwise saves, validates and extracts the package, then runs its custom commands in
 * version order. Failures reach the caller as BXMarketplaceModuleDownloaderException with a
 * category chosen by exception type, and a finally block deletes the temporary file.
 */
namespace Nordenex.Services.Marketplace
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Web;
	using System.Web.Hosting;
	using System.Xml;

	using Nordenex.IO;
	using Nordenex.Main;
	using Nordenex.Security;
	using Nordenex.Services.Text;
	using Nordenex.UI;

	using SiteUpdater;

	/// <summary>
	/// Encapsulates UpdateSystem handlers of marketplace module downloading.
	/// </summary>
	public class BXMarketplaceModuleDownloader
	{
		/// <summary>
		/// Carries the request, temporary path and module id from BeginDownloadPackage to
		/// EndDownloadPackage; Parent is the request's own async result, and Exception is set
		/// instead when setup failed.
		/// </summary>
		private class AsyncResult : IAsyncResult
		{
			public Exception Exception;
			public IAsyncResult Parent;
			public BXUpdaterRequest Request;
			public string Path;
			public string ModuleId;
			public object State;
			private System.Threading.ManualResetEvent failedHandle;

			public object AsyncState
			{
				get { return this.State; }
			}

			/// <summary>
			/// Delegates to the request's handle; without a Parent, as after a failed setup, it
			/// creates a handle that is already signalled, so waiting on it returns at once.
			/// </summary>
			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get
				{
					if (this.Parent != null)
						return this.Parent.AsyncWaitHandle;
					if (this.failedHandle == null)
						this.failedHandle = new System.Threading.ManualResetEvent(true);
					return this.failedHandle;
				}
			}

			public bool CompletedSynchronously
			{
				// An early failure counts as finished synchronously. AsyncWaitHandle then
				// returns an already signalled handle.
				get { return this.Exception != null || this.Parent.CompletedSynchronously; }
			}

			public bool IsCompleted
			{
				get { return this.Exception != null || this.Parent.IsCompleted; }
			}
		}

		private BXSiteUpdater us = BXSiteUpdater.GetPartnerUpdater();

		/// <summary>
		/// Downloads a module package from the marketplace.
		/// </summary>
		/// <param name="moduleId">Code of the module.</param>
		public void DownloadPackage(string moduleId)
		{
			// Starts empty so the finally block can still run if FirstPart throws before assigning
			// it; File.Exists returns false for an empty path.
			string path = "";
			try
			{
				Dictionary<string, string> parameters;
				BXUpdaterRequest request;
				this.FirstPart(moduleId, out path, out parameters, out request);

				// Create the web request
				HttpWebResponse response = request.Request(us.Config.UpdateUrl + "/nordenex/updates_partners.net/net_module_downloader.php", us.Config.Language, parameters);
				us.Log.AddMessage("BXMarketplaceModuleDownloader.SavePackage , storageFile=" + System.IO.Path.GetFileName(path)+ ", module="+moduleId);
				this.SecondPart(path, moduleId, response);
			}
			catch (BXMarketplaceModuleDownloaderException)
			{
				// Already categorised errors, such as ModuleAlreadyExists, pass through unwrapped;
				// the later catches map each exception type to a category, with Exception last as
				// the fallback.
				throw;
			}
			catch (WebException we)
			{
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.WebRequestException, we);
			}
			catch (BXUpdaterException bue)
			{
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.UpdateSystemException, bue);
			}
			catch (IOException ie)
			{
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.IOException, ie);
			}
			catch (Exception e)
			{
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.UnknownException, e);
			}
			finally
			{
				// Clean up the resources
				// Удаляем архив
				us.Log.AddMessage("BXMarketplaceModuleDownloader.DeletePackage , storageFile=" + System.IO.Path.GetFileName(path)+ ", module="+moduleId);
				// Runs after both success and failure, so the downloaded archive is removed either
				// way.
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
		}

		public IAsyncResult BeginDownloadPackage(string moduleId, AsyncCallback callback, object state)
		{
			try
			{
				string path;
				Dictionary<string, string> parameters;
				BXUpdaterRequest request;
				// If setup throws here, the callback is invoked at once with an already-failed
				// result, and the caller sees the exception from EndDownloadPackage.
				FirstPart(moduleId, out path, out parameters, out request);
				AsyncResult r = new AsyncResult
				{
					Request = request,
					Path = path,
					ModuleId = moduleId,
					State = state,
				};
				// The inner callback hands the caller this wrapper instead of the request's own
				// result. If the request calls back before BeginRequest returns, Parent is not yet
				// assigned, so it is taken from ar.
				AsyncCallback inner = null;
				if (callback != null)
					inner = delegate(IAsyncResult ar)
					{
						if (r.Parent == null)
							r.Parent = ar;
						callback(r);
					};
				r.Parent = request.BeginRequest(us.Config.UpdateUrl + "/nordenex/updates_partners.net/net_module_downloader.php", us.Config.Language, parameters, inner, state);
				return r;
			}
			catch (Exception e)
			{
				// A failed setup yields a result holding only the exception and state; with Path
				// and ModuleId null, End wraps uncategorised errors with a null module id and
				// finds no file to delete.
				AsyncResult failed = new AsyncResult { Exception = e, State = state };
				if (callback != null)
					callback(failed);
				return failed;
			}
		}

		public void EndDownloadPackage(IAsyncResult result)
		{
			// Only results from BeginDownloadPackage are accepted; any other IAsyncResult fails
			// this cast before the try, so that error is not wrapped.
			AsyncResult r = (AsyncResult)result;
			try
			{
				if (r.Exception != null)
					throw r.Exception;

				us.Log.AddMessage("BXMarketplaceModuleDownloader.SavePackage , storageFile=" + System.IO.Path.GetFileName(r.Path)+ ", module=" + r.ModuleId);
				// EndRequest gets the request's own result, not the wrapper; the response then
				// goes through the same save and install steps as the synchronous path.
				this.SecondPart(r.Path, r.ModuleId, r.Request.EndRequest(r.Parent));
			}
			catch (BXMarketplaceModuleDownloaderException)
			{
				throw;
			}
			catch (WebException we)
			{
				throw new BXMarketplaceModuleDownloaderException(r.ModuleId, BXMarketplaceModuleDownloaderError.WebRequestException, we);
			}
			catch (BXUpdaterException bue)
			{
				throw new BXMarketplaceModuleDownloaderException(r.ModuleId, BXMarketplaceModuleDownloaderError.UpdateSystemException, bue);
			}
			catch (IOException ie)
			{
				throw new BXMarketplaceModuleDownloaderException(r.ModuleId, BXMarketplaceModuleDownloaderError.IOException, ie);
			}
			catch (Exception e)
			{
				throw new BXMarketplaceModuleDownloaderException(r.ModuleId, BXMarketplaceModuleDownloaderError.UnknownException, e);
			}
			finally
			{
				// Clean up the resources
				// Удаляем архив
				us.Log.AddMessage("BXMarketplaceModuleDownloader.DeletePackage , storageFile=" + System.IO.Path.GetFileName(r.Path) + ", module=" + r.ModuleId);
				if (File.Exists(r.Path))
				{
					File.Delete(r.Path);
				}
			}
		}

		/// <summary>
		/// Shared setup for both paths; it throws ModuleAlreadyExists before any request is made if
		/// the module directory is already present.
		/// </summary>
		private void FirstPart(string moduleId, out string path, out Dictionary<string, string> parameters, out BXUpdaterRequest requester)
		{
			// Проверяем не установен ли уже модуль
			string modulePath = HostingEnvironment.MapPath("~/nordenex/modules/" + moduleId);
			if (Directory.Exists(modulePath))
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.ModuleAlreadyExists, null);

			// Create the name of file
			path = System.IO.Path.Combine(us.UpdateDirectory, "mp_downloaded_module_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".gz");

			// Delete storage file if created
			if (File.Exists(path))
			{
				// The file name has one-second resolution, so a leftover file from a download
				// started in the same second is removed first.
				File.Delete(path);
			}

			// Create the request string
			parameters = us.GetRequestParametersData(
				us.Config.Language,
				us.GetDownloadedModulesVersions(),
				us.GetDownloadedLanguagesVersions(),
				us.GetDownloadedUpdaterVersion(),
				null,
				null
			);
			parameters.Add("module", moduleId);

			requester = us.Requester;
		}

		private void SecondPart(string path, string moduleId, HttpWebResponse response)
		{
			using (response)
			using (Stream responseStream = response.GetResponseStream())
			{
				// Is it in xml format?
				if (response.ContentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase))
				{
					// An XML reply is always treated as an error and nothing is saved: the
					// /DATA/ERROR element is reported as "[TYPE] text", or a generic message is
					// thrown if it is missing.
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					xmlDoc.Load(responseStream);

					XmlElement error = xmlDoc.SelectSingleNode("/DATA/ERROR") as XmlElement;
					if (error == null)
						throw new BXUpdaterException("No error data in response");

					throw new BXUpdaterException(String.Format("[{0}] {1} ", error.GetAttribute("TYPE"), error.InnerText));
				}

				if (File.Exists(path))
				{
					File.Delete(path);
				}

				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				// Append mode writes to a fresh file here because any earlier one was deleted just
				// above; the body is copied in chunks until Read returns 0.
				using (System.IO.FileStream fileStream = System.IO.File.Open(path, FileMode.Append, FileAccess.Write))
				{
					byte[] buffer = new byte[8024];
					int bytesRead;
					while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						fileStream.Write(buffer, 0, bytesRead);
					}
				}
			}

			us.Log.AddMessage("BXMarketplaceModuleDownloader.ValidatePackage , storageFile=" + System.IO.Path.GetFileName(path)+ ", module=" + moduleId);
			{
				using (System.IO.FileStream sourceStream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read))
				{
					BXUpdaterDownloader.ValidatePackage(sourceStream);
				}
			}

			// Проверяем не установен ли уже модуль
			string modulePath = HostingEnvironment.MapPath("~/nordenex/modules/" + moduleId);
			// Checked again after the download, since the directory may have been created while
			// the package was transferring.
			if (Directory.Exists(modulePath))
				throw new BXMarketplaceModuleDownloaderException(moduleId, BXMarketplaceModuleDownloaderError.ModuleAlreadyExists, null);

			// Collects the text of each .command entry with its version during extraction, so the
			// commands run only after all files are in place.
			List<KeyValuePair<BXUpdaterVersion, string>> commands = new List<KeyValuePair<BXUpdaterVersion, string>>();

			us.Log.AddMessage("BXMarketplaceModuleDownloader.ExtractUpdateFromStorage , storageFile=" + System.IO.Path.GetFileName(path)+ ", module=" + moduleId);
			{
				using (System.IO.FileStream sourceStream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read))
				{
					// The per-file callback answers false for .sqlupdater and .command entries and
					// true for all others; .command bodies are decoded as UTF-8 before being
					// stored.
					BXUpdaterModifier.ExtractUpdateFromStorage(
						sourceStream,
						"module", moduleId,
						HostingEnvironment.MapPath("~/nordenex/modules/"),
						delegate(BXUpdaterModifierPreprocessFileArgs args)
						{
							// Sql commands
							if (String.Equals(".sqlupdater", System.IO.Path.GetExtension(args.Path), StringComparison.OrdinalIgnoreCase))
							{
								return false;
							}
							// Custom commands
							if (String.Equals(".command", System.IO.Path.GetExtension(args.Path), StringComparison.OrdinalIgnoreCase))
							{
								commands.Add(new KeyValuePair<BXUpdaterVersion, string>(args.Version, Encoding.UTF8.GetString(args.Content)));
								return false;
							}
							return true;
						}
					);
				}
			}
			// Sorts by ascending version, so commands from version 1.0 run before those from 1.1
			// whatever their order in the archive.
			commands.Sort(delegate(KeyValuePair<BXUpdaterVersion, string> a, KeyValuePair<BXUpdaterVersion, string> b) { return a.Key.CompareTo(b.Key); });

			foreach (KeyValuePair<BXUpdaterVersion, string> command in commands)
			{
				BXUpdaterHelper.ExecuteCustomCommands(us, command.Value, modulePath);
			}
		}
	}
}
