using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.DocumentTracking;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Xunit;

public class PluginTests
{
  private static readonly ServiceRegistry Registry = new ServiceRegistry();

  // The server, its timer and the static DocumentCache live as long as the test run: the plug-in starts once, before the first test.
  static PluginTests() => new PluginRegistrator(Registry);

  private static DocumentInfo Document(string processName) =>
    Registry.GetAll<IDocumentRetreiver>().Single().GetDocument(new ApplicationInfo { ProcessName = processName });

  private static ApplicationStatus? Status(string processName) =>
    Registry.GetAll<IApplicationStatusProvider>().Single().GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero);

  // Sends a message as a browser extension would, then waits until the server has kept it.
  private static void Send(int port, string processName, string json)
  {
    using (ClientWebSocket socket = new ClientWebSocket())
    {
      socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/Browser"), CancellationToken.None).Wait();
      socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
      socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
    }
    for (int i = 0; i < 50 && !DocumentSocketServer.DocumentCache.ContainsKey(processName.ToLower()); i++)
      Thread.Sleep(100);
  }

  [Fact]
  public void RegisteredRetreiverGivesEachProcessItsDocument()
  {
    Send(1000, "Chrome.exe", "{\"ProcessName\":\"Chrome.exe\",\"Title\":\"Example One\",\"Url\":\"https://example.com/page?x=1\"}");
    Send(1000, "vscode", "{\"ProcessName\":\"vscode\",\"Title\":\"main.cs - Code\",\"Url\":\"file:///home/user/main.cs\"}");

    DocumentInfo chrome = Document("chrome.exe");
    Assert.Equal(new[] { "example.com", "https://example.com/page?x=1", "Example One" }, new[] { chrome.DocumentGroupName, chrome.DocumentName, chrome.Title });
    Assert.Equal(DocumentTypes.WebSite, chrome.DocumentType);
    Assert.Equal("main.cs - Code", Document("Code.exe").Title);
  }

  [Fact]
  public void NoDocumentWithoutUrlOrMessage()
  {
    Send(1000, "firefox.exe", "{\"ProcessName\":\"firefox.exe\",\"Title\":\"No Url\"}");

    Assert.Null(Document("firefox.exe"));
    Assert.Null(Document("opera.exe"));
  }

  [Fact]
  public void SecondServerServesOn1001WhileFirstHolds1000()
  {
    new DocumentSocketServer();
    Send(1001, "edge.exe", "{\"ProcessName\":\"edge.exe\",\"Title\":\"Second\",\"Url\":\"https://example.org/\"}");

    Assert.Equal("Second", Document("edge.exe").Title);
  }

  [Fact]
  public void RegisteredProviderReportsPrivateMode()
  {
    Send(1000, "brave.exe", "{\"ProcessName\":\"brave.exe\",\"Url\":\"https://example.net/\",\"IsPrivate\":true}");
    Send(1000, "vivaldi.exe", "{\"ProcessName\":\"vivaldi.exe\",\"Url\":\"https://example.net/\",\"IsPrivate\":false}");

    Assert.Equal(ApplicationStatus.PrivateMode, Status("brave.exe"));
    Assert.Equal(ApplicationStatus.Regular, Status("vivaldi.exe"));
    Assert.Equal(ApplicationStatus.Regular, Status("opera.exe"));
  }
}
