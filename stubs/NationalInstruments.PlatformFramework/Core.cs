// Stand-in for the host application's platform framework: core helpers (logging, message boxes,
// scheduling, paths, versions) in their plainest working form, so the plug-in builds and runs
// without the host. Not the host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using NationalInstruments.Composition;

namespace NationalInstruments
{
    /// <summary>
    /// Builds pack URIs for resources of an assembly.
    /// </summary>
    public static class ResourceHelpers
    {
        public static Uri MakeResourceUri(Type type, string name)
        {
            return new Uri("pack://application:,,,/" + type.Assembly.GetName().Name + ";component/" + name, UriKind.Absolute);
        }
    }

    /// <summary>
    /// Marks text that is shown as it is, without localization.
    /// </summary>
    public static class StringExtensions
    {
        public static string NotLocalized(string text)
        {
            return text;
        }
    }
}

namespace NationalInstruments.Core
{
    /// <summary>
    /// Reports failed assertions and internal errors on the standard error stream.
    /// </summary>
    public static class Log
    {
        public static void Assert(bool condition, string message)
        {
            Assert(0u, condition, message);
        }

        public static void Assert(uint errorCode, bool condition, string message)
        {
            if (!condition)
            {
                ReportErrorInternal(errorCode, message);
            }
        }

        public static void ReportErrorInternal(uint errorCode, string message)
        {
            Console.Error.WriteLine("Assertion failed (" + errorCode + "): " + message);
        }
    }

    public enum NIMessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum NIMessageBoxImage
    {
        None,
        Warning
    }

    public enum NIMessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public class MessageBoxShowOptions
    {
        public string CeipTitle { get; set; }

        public string OkayButtonText { get; set; }

        public string CancelButtonText { get; set; }

        public string Caption { get; set; }

        public string MessageBoxText { get; set; }

        public NIMessageBoxButton Button { get; set; }

        public NIMessageBoxImage Icon { get; set; }
    }

    /// <summary>
    /// Message boxes are written to the console and kept in <see cref="Shown"/>. Nobody is there to
    /// press a button, so every box is answered with its default button, OK.
    /// </summary>
    public static class NIMessageBox
    {
        private static readonly List<MessageBoxShowOptions> _shown = new List<MessageBoxShowOptions>();

        public static IReadOnlyList<MessageBoxShowOptions> Shown
        {
            get
            {
                lock (_shown)
                {
                    return _shown.ToArray();
                }
            }
        }

        public static NIMessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(null, new MessageBoxShowOptions { MessageBoxText = messageBoxText, Caption = caption }, null);
        }

        public static NIMessageBoxResult Show(object owner, MessageBoxShowOptions options, ICompositionHost compositionHost)
        {
            lock (_shown)
            {
                _shown.Add(options);
            }

            Console.WriteLine("[message box] " + options.Caption + Environment.NewLine + options.MessageBoxText);
            return NIMessageBoxResult.OK;
        }
    }

    public enum AsyncTaskPriorityToken
    {
        WorkerNormal
    }

    public interface IScheduledActivityManager
    {
        Task RunUIActivityAsync(AsyncTaskPriorityToken priority, string description, Func<Task> activity);
    }

    /// <summary>
    /// Runs each activity at once on the calling thread.
    /// </summary>
    [Export(typeof(IScheduledActivityManager))]
    public class ScheduledActivityManager : IScheduledActivityManager
    {
        public Task RunUIActivityAsync(AsyncTaskPriorityToken priority, string description, Func<Task> activity)
        {
            return activity();
        }
    }

    public class UserVisibleException : Exception
    {
        public UserVisibleException(string message)
            : base(message)
        {
        }
    }

    public static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
    }

    public static class NativeMessagePump
    {
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);
    }

    public static class ExceptionHelper
    {
        public static bool ShouldExceptionBeCaught(Exception exception)
        {
            return !(exception is OutOfMemoryException || exception is StackOverflowException || exception is ThreadAbortException);
        }

        public static bool IsStorageException(this Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException;
        }
    }

    public static class RegistryKeyExtensions
    {
        public static string[] NIGetSubKeyNames(this RegistryKey key)
        {
            return key.GetSubKeyNames();
        }
    }

    public static class EnumerableHelper
    {
        public static void AddRange<T>(ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }

    public static class LocalizationHelpers
    {
        /// <summary>
        /// True when the folder's name is a culture name, such as "en" or "de-DE".
        /// </summary>
        public static bool IsCultureDirectory(string directory)
        {
            string name = Path.GetFileName(directory);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            try
            {
                return !CultureInfo.GetCultureInfo(name).Equals(CultureInfo.InvariantCulture);
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The outcome of a check: valid, or invalid with the message the user sees.
    /// </summary>
    public class ValidationResult
    {
        public static readonly ValidationResult Success = new ValidationResult(null);

        public ValidationResult(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }

        public bool IsValid()
        {
            return ErrorMessage == null;
        }
    }

    /// <summary>
    /// A name, with an optional namespace, that binds model types, services and documents. Its text
    /// form is the name alone, or "{namespace}name".
    /// </summary>
    public struct BindingKeyword : IEquatable<BindingKeyword>
    {
        public BindingKeyword(string name, string namespaceName = null)
        {
            Name = name;
            Namespace = string.IsNullOrEmpty(namespaceName) ? null : namespaceName;
        }

        public string Name { get; }

        public string Namespace { get; }

        public static explicit operator BindingKeyword(string text)
        {
            XName name = XName.Get(text);
            return new BindingKeyword(name.LocalName, name.NamespaceName);
        }

        public bool Equals(BindingKeyword other)
        {
            return Name == other.Name && Namespace == other.Namespace;
        }

        public override bool Equals(object obj)
        {
            return obj is BindingKeyword other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode() ^ (Namespace ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return Namespace == null ? Name : "{" + Namespace + "}" + Name;
        }
    }

    public enum CodeReadiness
    {
        Released
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BindsToKeywordAttribute : Attribute
    {
        public BindsToKeywordAttribute(string keyword)
        {
            Keyword = (BindingKeyword)keyword;
        }

        public BindingKeyword Keyword { get; }
    }

    public static class PlatformBrushes
    {
        /// <summary>
        /// The key of the warning brush of the host's theme.
        /// </summary>
        public const string NIWarning = "NIWarning";
    }

    /// <summary>
    /// A nine-grid image description read from an XML resource: the image and its four margins.
    /// </summary>
    public class NineGridData
    {
        public string ImageSource { get; set; }

        public System.Windows.Thickness Margins { get; set; }

        public System.Windows.HorizontalAlignment HorizontalAlignment { get; set; }

        public System.Windows.VerticalAlignment VerticalAlignment { get; set; }

        public static NineGridData FromUri(Uri uri)
        {
            System.Windows.Resources.StreamResourceInfo info;
            try
            {
                info = System.Windows.Application.GetResourceStream(uri);
            }
            catch (IOException)
            {
                return null;
            }

            if (info == null)
            {
                return null;
            }

            using (Stream stream = info.Stream)
            {
                XElement root = XElement.Load(stream);
                double Read(string name) => double.Parse((string)root.Attribute(name) ?? "0", CultureInfo.InvariantCulture);
                return new NineGridData
                {
                    ImageSource = (string)root.Attribute("ImageSource"),
                    Margins = new System.Windows.Thickness(Read("Left"), Read("Top"), Read("Right"), Read("Bottom"))
                };
            }
        }
    }
}

namespace NationalInstruments.Core.IO
{
    public static class LongPath
    {
        public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);

        public static string GetFileName(string path) => Path.GetFileName(path);

        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);

        public static string Combine(string first, string second) => Path.Combine(first, second);

        public static bool IsPathRooted(string path) => Path.IsPathRooted(path);

        /// <summary>
        /// True for a path that names its drive or share and its root, or an absolute path on a
        /// system whose paths start at "/".
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                return true;
            }

            if (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
            {
                return true;
            }

            return Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }
    }

    public static class LongPathFile
    {
        public static Stream Open(string path, FileMode mode, FileAccess access) => File.Open(path, mode, access);

        public static bool Exists(string path) => File.Exists(path);

        public static DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);
    }

    public static class LongPathDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);

        public static string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);
    }
}

namespace NationalInstruments.DynamicProperties
{
    public interface IAttribute
    {
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Parses a version such as "1.0.0d0": major, minor and fix, a phase letter (d, a, b or f)
        /// and a build number. Plain versions such as "1.2.3.4" are accepted too.
        /// </summary>
        public static Version Parse(string text)
        {
            Match match = Regex.Match(text, @"^(\d+)\.(\d+)\.(\d+)[dabf](\d+)$");
            if (!match.Success)
            {
                return Version.Parse(text);
            }

            return new Version(
                int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A property an element type exposes for saving: its name, how to read and write it, and how
    /// its value is written as text.
    /// </summary>
    public sealed class PropertySymbol
    {
        internal PropertySymbol(string name, Type ownerType, Func<object, object> getter, Action<object, object> setter, SourceModel.Persistence.PropertySerializer serializer, object defaultValue)
        {
            Name = name;
            OwnerType = ownerType;
            Getter = getter;
            Setter = setter;
            Serializer = serializer;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public Type OwnerType { get; }

        public Func<object, object> Getter { get; }

        public Action<object, object> Setter { get; }

        public SourceModel.Persistence.PropertySerializer Serializer { get; }

        public object DefaultValue { get; }
    }
}
