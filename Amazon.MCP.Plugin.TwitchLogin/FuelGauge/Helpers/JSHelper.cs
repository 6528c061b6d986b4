/*
 * Builds JavaScript snippets that get the page's cefglueService through the Angular injector.
 * getLocale and translate start with return so the host can read their result; setLocale does not.
 * The text to translate is written as an escaped script string, so it may hold quotes.
 */
using Newtonsoft.Json;

namespace FuelGauge.Helpers
{
    public static class JSHelper
    {
        public static string setLocale(string locale)
        {
            return $@"angular.element(document).injector().get('cefglueService').setLocale('{locale}');";
        }
        public static string getLocale()
        {
            return @"return angular.element(document).injector().get('cefglueService').getLocale();";
        }
        public static string translate(string text, string locale)
        {
            return $@"return angular.element(document).injector().get('cefglueService').translateOnce({JsonConvert.ToString(text, '\'')}, '{locale}');";
        }
    }
}
