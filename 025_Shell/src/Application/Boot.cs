/*
 * Holds startup state: Initialize creates the shared model collection once, and ViewModelLocator
 * looks up the application resource keyed "Locator" on every read instead of caching it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Shell.Application.Locator;
using Shell.Domain.Model;

namespace Shell.Application
{
    [ExcludeFromCodeCoverage]
    public class Boot
    {
        private static IModelCollection model;
        /// <summary>
        ///   Gets the view model locator.
        /// </summary>
        /// <value>The view model locator.</value>
        public static IViewModelLocator ViewModelLocator
        {
            get
            {
                // FindResource throws if no resource has this key, and the cast throws if that
                // resource is not a ViewModelLocator.
                return (ViewModelLocator) System.Windows.Application.Current.FindResource("Locator");
            }
        }
        /// <summary>
        ///   Initializes the application. Should only be called once as part of the startup routine.
        /// </summary>
        public static void Initialize()
        {
            model = new ModelCollection();
        }
    }
}
