using System;
using System.Collections.Generic;
using System.Timers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
public class DocumentSocketServer
{
   public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>()
   {
      {
         "code.exe", "vscode"
      }
   };

   private static Dictionary<string, BrowserMessageContainer> _documentCache;
   private int port;
   private WebSocketServer socketServer;

   public static Dictionary<string, BrowserMessageContainer> DocumentCache
   {
      get => _documentCache;
      private set => _documentCache = value;
   }

   public DocumentSocketServer()
   {
      port = 1000;
      DocumentCache = new Dictionary<string, BrowserMessageContainer>();
      SetupServer();
      System.Timers.Timer timer = new System.Timers.Timer
      {
         Interval = 1000.0,
         AutoReset = true
      };
      timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
      timer.Start();
   }

   public static DocumentInfo GetDocument(string processName)
   {
      string key = ((IDictionary<string, string>) _mapProcessNames).GetValueOrDefault<string, string>(processName.ToLower());
      if (key == null)
         key = processName.ToLower();
      BrowserMessageContainer browserMessageContainer = ((IDictionary<string, BrowserMessageContainer>) DocumentCache).GetValueOrDefault<string, BrowserMessageContainer>(key);
      if (browserMessageContainer != null && browserMessageContainer.BrowserMessage.Url != null && browserMessageContainer.IsValid)
      {
         Uri uri = UrlHelper.ExtractUrl(browserMessageContainer.BrowserMessage.Url);
         return new DocumentInfo()
         {
            DocumentGroupName = uri.Host,
            DocumentName = uri.ToString(),
            DocumentType = DocumentTypes.WebSite,
            Title = browserMessageContainer.BrowserMessage.Title
         };
      }
      return (DocumentInfo) null;
   }

   public static bool IsPrivate(string processName)
   {
      BrowserMessageContainer validCache = ((IDictionary<string, BrowserMessageContainer>) DocumentCache).GetValueOrDefault<string, BrowserMessageContainer>(processName.ToLower());
      if (validCache != null && validCache.IsValid)
      {
         bool? isPrivate = validCache.BrowserMessage.IsPrivate;
         if (isPrivate.HasValue)
            return isPrivate.Value;
      }
      return false;
   }

   private void Timer_Elapsed(object sender, ElapsedEventArgs e) => this.SetupServer();

   private void SetupServer()
   {
      WebSocketServer socketServer = this.socketServer;
      if (socketServer != null)
        return;
      for (int index = 0; index < 2; ++index)
      {
        try
        {
          this.socketServer = new WebSocketServer("ws://127.0.0.1:" + (this.port + index).ToString());
          this.socketServer.Log.Level = WebSocketSharp.LogLevel.Info;
          this.socketServer.Log.Output = (Action<LogData, string>) ((logData, _) => ApplicationLog.WriteError(new Exception(((object) logData).ToString())));

          this.socketServer.AddWebSocketService<DocumentExtension>("/Browser");
          this.socketServer.Start();
          ApplicationLog.WriteInfo("Browser Tracking is working on the port " + (this.port + index).ToString());
          return;
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
          this.socketServer = (WebSocketServer) null;
        }
      }
    }
  }

public class BrowserMessage
{
  public string ProcessName { get; set; }

  public string Title { get; set; }

  public string Url { get; set; }

  public bool? IsPrivate { get; set; }
}

public class BrowserMessageContainer
{
  private DateTime CreatedDate;

  public BrowserMessage BrowserMessage { get; set; }

  public bool IsValid => DateTime.Now - this.CreatedDate < TimeSpan.FromMinutes(2.0);

  public BrowserMessageContainer(BrowserMessage browserMessage)
  {
    this.BrowserMessage = browserMessage;
    this.CreatedDate = DateTime.Now;
  }
}

public class DocumentExtension : WebSocketBehavior
{
  public DocumentExtension()
  {
    this.IgnoreExtensions = true;
  }

  protected override void OnMessage(MessageEventArgs e)
  {
    BrowserMessage message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
    DocumentSocketServer.DocumentCache[message.ProcessName.ToLower()] = new BrowserMessageContainer(message);
  }

  protected override void OnOpen()
  {
  }

  protected override void OnClose(CloseEventArgs e)
  {
  }

  protected override void OnError(ErrorEventArgs e)
  {
  }
}

[Plugin]
public class PluginRegistrator
{
  public PluginRegistrator(IServiceRegistry serviceRegistry)
  {
    serviceRegistry.RegisterInstance<IDocumentRetreiver>((IDocumentRetreiver) new SocketDocumentRetreiver());
    serviceRegistry.RegisterInstance<IApplicationStatusProvider>((IApplicationStatusProvider) new ChromeApplicationStatusProvider());
  }
}

public class SocketDocumentRetreiver : IDocumentRetreiver
{
  private DocumentSocketServer _documentSocketServer;

  public SocketDocumentRetreiver() => this._documentSocketServer = new DocumentSocketServer();

  public DocumentInfo GetDocument(ApplicationInfo application)
  {
    return DocumentSocketServer.GetDocument(application.ProcessName);
  }
}

public class ChromeApplicationStatusProvider : IApplicationStatusProvider
{
  public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
  {
    return new ApplicationStatus?(DocumentSocketServer.IsPrivate(process.ProcessName) ? ApplicationStatus.PrivateMode : ApplicationStatus.Regular);
  }
}
}
