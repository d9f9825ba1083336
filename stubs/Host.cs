// Plain stand-in for the host program, the desktop time tracker that loads this plug-in: only the host
// types that the plug-in uses, and a small host that loads it and asks it about process names from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Finkit.ManicTime.Shared.Helpers
{
  public static class UrlHelper
  {
    public static Uri ExtractUrl(string url) => new Uri(url);
  }

  public static class DictionaryExtensions
  {
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
    }
  }
}

namespace Finkit.ManicTime.Shared.DocumentTracking
{
  public enum DocumentTypes
  {
    WebSite
  }

  public class DocumentInfo
  {
    public string DocumentGroupName { get; set; }
    public string DocumentName { get; set; }
    public DocumentTypes DocumentType { get; set; }
    public string Title { get; set; }
  }

  public class ApplicationInfo
  {
    public string ProcessName { get; set; }
  }

  public interface IDocumentRetreiver
  {
    DocumentInfo GetDocument(ApplicationInfo application);
  }
}

namespace Finkit.ManicTime.Shared.Logging
{
  public static class ApplicationLog
  {
    public static void WriteInfo(string message) => Console.WriteLine(message);

    public static void WriteError(Exception exception) => Console.Error.WriteLine(exception.Message);
  }
}

namespace Finkit.ManicTime.Shared.Plugins
{
  public class PluginAttribute : Attribute
  {
  }

  public interface IServiceRegistry
  {
    void RegisterInstance<T>(T instance);
  }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
  public enum ApplicationStatus
  {
    Regular,
    PrivateMode
  }

  public class ActiveProcess
  {
    public string ProcessName { get; set; }
  }

  public interface IApplicationStatusProvider
  {
    ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
  }
}

namespace Host
{
  public class ServiceRegistry : IServiceRegistry
  {
    private readonly List<KeyValuePair<Type, object>> instances = new List<KeyValuePair<Type, object>>();

    public void RegisterInstance<T>(T instance) => instances.Add(new KeyValuePair<Type, object>(typeof(T), instance));

    public IEnumerable<T> GetAll<T>() => instances.Where(i => i.Key == typeof(T)).Select(i => (T) i.Value);
  }

  public static class Program
  {
    public static void Main(string[] args)
    {
      ServiceRegistry registry = new ServiceRegistry();
      foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes().Where(t => t.IsDefined(typeof(PluginAttribute))))
        Activator.CreateInstance(type, registry);
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        foreach (IDocumentRetreiver retreiver in registry.GetAll<IDocumentRetreiver>())
        {
          DocumentInfo document = retreiver.GetDocument(new ApplicationInfo { ProcessName = line });
          Console.WriteLine(document == null ? "no document"
            : $"{document.Title} | {document.DocumentName} | {document.DocumentGroupName} | {document.DocumentType}");
        }
        foreach (IApplicationStatusProvider provider in registry.GetAll<IApplicationStatusProvider>())
          Console.WriteLine(provider.GetApplicationStatus(new ActiveProcess { ProcessName = line }, IntPtr.Zero));
      }
    }
  }
}
