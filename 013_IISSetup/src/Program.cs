/*
 * Console tool that registers an application folder under the local IIS. Main logs the IIS version
 * and, when given exactly two arguments (application name, physical path), calls
 * CreateVirtualDirectory for "localhost". When the registry reports major version 7, or cannot be
 * read, the appcmd.exe route in SetupIIS7 is tried first; otherwise, or if it fails, the
 * application is built through the ADSI metabase with DirectoryEntry. That route finds a site,
 * recreates the virtual directory, and runs aspnet_regiis for it.
 */
using System.Diagnostics;
using System;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;

namespace IISSetup {
  class Program {

    static void Info(string msg) {
      Console.WriteLine("info: {0}", msg);
    }

    static void Error(string msg) {
      Console.WriteLine("error: {0}", msg);
    }

    static void Main(string[] args) {
      Info("Запущена настройка параметров IIS");
      Info(string.Format("Версия IIS - {0}", IISVersion()));
      // The version is logged before this check, so any other argument count ends the run after
      // that single line.
      if (args.Length != 2) {
        return;
      }
      Info("Создание виртуальной директории");
      Info("Имя виртуальной директории "+args[0]);
      Info("Путь к папке "+args[1]);
      CreateVirtualDirectory("localhost", args[0], args[1]);
      Info("Завершена настройка параметров IIS");
    }

    public static bool CreateVirtualDirectory(string sWebSite, string sAppName, string sPath) {
      IISVersion();
      if (IsIIS7()) {
        if (SetupIIS7(sAppName, sPath)) {
          return true;
        }
      }

      var entry = new DirectoryEntry("IIS://" + sWebSite + "/Schema/AppIsolated");
      // The ADSI route runs only when the schema's AppIsolated property is not typed "BOOLEAN";
      // otherwise control falls through to return false.
      bool bNewIsIIS7 = entry.Properties["Syntax"].Value.ToString().ToUpper() != "BOOLEAN";
      entry.Dispose();
      Info("Проверяем возможность создания");
      if (bNewIsIIS7) {
        Info("Можно!");
        bool bNewDir = false;
        //
        // Find site id.
        //	  
        DirectoryEntry oDir = null;
        int siteID = 0;
        entry = new DirectoryEntry("IIS://" + sWebSite + "/W3SVC");
        foreach (DirectoryEntry site in entry.Children) {
          // Binding Guid forces the Root path to resolve; a throw means that numeric site has no
          // usable Root, so the loop moves on. A non-numeric child name resets siteID to 0 through
          // TryParse.
          if (int.TryParse(site.Name, out siteID)) {
            oDir = new DirectoryEntry("IIS://" + sWebSite + "/W3SVC/" + siteID + "/Root");
            try {
              var x = oDir.Guid;
              break; // get siteid
            }
            catch (Exception ex) {
            }
          } // site is integer if
        }
        if (siteID <= 0) {
          var ex = new Exception("Can't find correct siteID");
          throw ex;

        }

        try {
          Info("Найден следующий вебсайт: IIS://" + sWebSite + "/W3SVC/" + siteID + "/Root");
          // Create dir if not exist
          if (!Directory.Exists(sPath)) {
            Directory.CreateDirectory(sPath);
            bNewDir = true;
          }
          // Check if AppName exist
          foreach (DirectoryEntry app_entry in oDir.Children) {
            if (app_entry.Name == sAppName) {
              oDir.Invoke("Delete", new object[] { app_entry.SchemaClassName, sAppName });
              oDir.CommitChanges();
              break;
            }
          }


          // Create new app for current site
          var oNewApp = oDir.Children.Add(sAppName, "IIsWebVirtualDir");
          oNewApp.Properties["Path"][0] = sPath;
          oNewApp.Properties["AppFriendlyName"][0] = sAppName;
          oNewApp.Properties["EnableDirBrowsing"][0] = false;
          oNewApp.Properties["AccessRead"][0] = true;
          oNewApp.Properties["AccessExecute"][0] = true;
          oNewApp.Properties["AccessWrite"][0] = false;
          oNewApp.Properties["AccessScript"][0] = true;
          oNewApp.Properties["AuthNTLM"][0] = true;

          oNewApp.Properties["EnableDefaultDoc"][0] = true;
          oNewApp.Properties["DefaultDoc"][0] = "default.htm,default.aspx,default.asp";
          oNewApp.Properties["AspEnableParentPaths"][0] = true;
          oNewApp.CommitChanges();

          // Turns the new virtual directory into an application; the argument is passed as the
          // in-process flag.
          oNewApp.Invoke("AppCreate", 1);

          if (!IsIIS7()) {
            // With SystemDirectory "C:\Windows\system32" this yields
            // "*,C:\Windows\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,1". Inserting it
            // at index 0 makes the wildcard the first script map.
            var scriptMap = "*" + "," + Path.Combine(Environment.SystemDirectory.Replace("system32", ""), @"Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll") + ",1";
            Info("Настройка маппинга для ЧПУ: " + scriptMap);
            oNewApp.Properties["ScriptMaps"].Insert(0, scriptMap);
            oNewApp.CommitChanges();
          } // if !IsIIS7

          // РЕГИСТРИРУЕМ ASP.NET
          try {
            // GetDirectoryName of "C:\Windows\system32" gives "C:\Windows", the base for the
            // framework path.
            var aspnet_regiis = Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), @"Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe");
            if (!File.Exists(aspnet_regiis)) {
              Info("Не найден файл: " + aspnet_regiis);
            }
            else {
              // For siteID 1 and name "shop" this gives "W3SVC/1/ROOT/shop".
              var regiis_path = string.Format("W3SVC/{1}/ROOT/{2}", sWebSite, siteID, sAppName);
              var info = new ProcessStartInfo(aspnet_regiis, string.Format("-s \"{0}\"", regiis_path.Replace("\"", "\"\"")));
              info.UseShellExecute = false;
              info.CreateNoWindow = false;
              var process = Process.Start(info);
              process.WaitForExit();
              Info("ASP.NET успешно зарегистрирован");
            }
          }
          catch (Exception ex) {
            // Registration failures are only logged; the method still returns true.
            Info("Ошибка регистрации ASP.NET: " + ex.Message);
          }

          return true;
        }
        catch (Exception e) {
          Info("Ошибка создания" + e.Message);
          // Only a folder created in this call is removed; the exception is then rethrown to the
          // caller.
          if (bNewDir) {
            Directory.Delete(sPath);
          }
          Error(e.Message);
          throw e;
        }
      }
      return false;
    }

    /// <summary>
    /// Quotes text for the Windows argument parser. Backslashes before a quote are doubled and the
    /// quote is escaped, so a\"b becomes a\\\"b. Trailing backslashes are doubled so the closing
    /// quote the caller appends stays a delimiter: C:\dir\ becomes C:\dir\\.
    /// </summary>
    static string EscapeArg(string value) {
      if (value == null) {
        return value;
      }
      var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
      return Regex.Replace(escaped, @"(\\+)$", "$1$1");
    }

    /// <summary>
    /// Reuses one Process object for three appcmd runs, changing only Arguments. Output is read to
    /// the end before WaitForExit each time.
    /// </summary>
    static bool SetupIIS7(string sAppName, string sPath) {
      var proc = new Process();

      string appcmd = Environment.GetFolderPath(Environment.SpecialFolder.System);

      proc.StartInfo.UseShellExecute = false;
      proc.StartInfo.RedirectStandardOutput = true;
      proc.StartInfo.FileName = appcmd + @"\inetsrv\appcmd.exe";
      proc.StartInfo.Arguments = "list site";
      Program.Info("Запускаем: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
      proc.Start();

      string output = proc.StandardOutput.ReadToEnd();

      Program.Info("Out:" + output);

      proc.WaitForExit();

      // Only the first SITE "…" line is used, so the application lands on the first site appcmd
      // lists.
      var regex = new Regex("SITE \"([^\"]+)\"");
      var match = regex.Match(output);

      if (match.Success) {
        var siteName = match.Groups[1].Captures[0].Value;
        // The delete's output is only logged, so a missing application does not stop the add that
        // follows.
        proc.StartInfo.Arguments = "delete APP /app.name:\"" + EscapeArg(siteName + "/" + sAppName) + "\"";
        proc.Start();
        var output2 = proc.StandardOutput.ReadToEnd();
        Program.Info("Out2:" + output2);
        proc.WaitForExit();
        proc.StartInfo.Arguments = "add APP /site.name:\"" + EscapeArg(siteName) + "\" /path:\"" + EscapeArg("/" + sAppName) + "\" /physicalPath:\"" + EscapeArg(sPath) + "\"";
        proc.Start();
        var output3 = proc.StandardOutput.ReadToEnd();
        Program.Info("Out3:" + output3);
        proc.WaitForExit();
        // Success is judged from the add output alone: any text containing "ERROR" makes the
        // caller fall back to the metabase route.
        if (!output3.Contains("ERROR")) {
          return true;
        }
      }
      return false;
    }

    static bool IsIIS7() {
      try {
        return IISVersion() == 7;
      }
      catch {
        return true;
      }
    }

    static int IISVersion() {
      // An empty machine name opens the local registry. If InetStp is absent, OpenSubKey returns
      // null and the next call throws. A missing MajorVersion value converts to 0.
      RegistryKey key = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, String.Empty);
      key = key.OpenSubKey(@"Software\Microsoft\InetStp");  //our IIS Version is stored here
      Object major_version = key.GetValue("MajorVersion");
      int iMajorVersion = Convert.ToInt32(major_version);
      return iMajorVersion;
    }
  }
}
