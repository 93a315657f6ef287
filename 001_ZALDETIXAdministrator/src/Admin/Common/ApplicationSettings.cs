/*
 * Exposes the executing assembly's name and version and two date-time format strings as static
 * values, which are filled in when an instance is constructed, for example when XAML uses the
 * class as a markup extension.
 */
using System;
using System.Windows.Markup;
using System.Reflection;

namespace ValsaVex.Common
{
    public class ApplicationSettings : MarkupExtension
    {
        /// <summary>
        /// The static properties stay null until this constructor runs at least once, and each
        /// later construction writes the same values again.
        /// </summary>
        public ApplicationSettings()
            : base()
        {
            ApplicationSettings.Title = Assembly.GetExecutingAssembly().GetName().Name;
            ApplicationSettings.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            ApplicationSettings.DateTimeFormat = "yyyy-MM-dd H:mm:ss.fff";
            // Leaves out colons and fractions: 9:05:07.250 gives 90507 here and 9:05:07.250 with
            // the full format.
            ApplicationSettings.DateTimeFormatSimple = "yyyy-MM-dd Hmmss";
        }

        public static string Title { get; private set; }
        public static string Version { get; private set; }

        public static String DateTimeFormat { get; private set; }
        public static String DateTimeFormatSimple { get; private set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
