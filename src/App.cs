/*
 * Sets up the WPF application at startup and supplies converters for bindings. It fixes the
 * process to en-US formatting, for both threads and WPF elements, and catches unhandled dispatcher
 * exceptions so the UI keeps running. It also defines a one-way value converter built from a
 * delegate, and two shared instances of it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace FenbeTro;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Use en-US formatting throughout the UI.
        var culture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        // WPF bindings format with each element's Language, not the thread culture, so the default
        // is overridden once on FrameworkElement for every element. OverrideMetadata throws if
        // called twice for the same type, so this must run only once per process.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

        // Don't die silently on an unexpected error: note it in crash.log and keep running.
        DispatcherUnhandledException += (_, ex) =>
        {
            // Any failure while writing the log is swallowed, so the handler itself never throws.
            try
            {
                var log = Path.Combine(AppContext.BaseDirectory, "crash.log");
                File.AppendAllText(log, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {ex.Exception}\r\n\r\n");
            }
            catch { }
            // Set whether or not logging worked, so the exception never ends the application.
            ex.Handled = true;
        };
        base.OnStartup(e);
    }
}

/// <summary>Small framework-less converter built from a lambda.</summary>
public class LambdaConverter(Func<object?, object?> fn) : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c) => fn(value);
    /// <summary>
    /// These converters are one-way; a TwoWay binding that uses them would throw on write-back.
    /// </summary>
    public object? ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public static class Converters
{
    /// <summary>
    /// Null, empty or whitespace-only strings, and any value that is not a string, collapse the
    /// element.
    /// </summary>
    public static readonly IValueConverter NotEmptyToVisible =
        new LambdaConverter(v => string.IsNullOrWhiteSpace(v as string) ? Visibility.Collapsed : Visibility.Visible);

    public static readonly IValueConverter Upper =
        new LambdaConverter(v => (v as string)?.ToUpperInvariant());
}
