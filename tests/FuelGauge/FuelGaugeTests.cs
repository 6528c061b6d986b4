/*
 * Checks the FuelGauge view model's change notification and the JavaScript strings that JSHelper
 * builds to call the page's cefglueService.
 */
using System.Collections.Generic;
using System.ComponentModel;
using FuelGauge.Helpers;
using Xunit;

namespace Tests.FuelGauge
{
    public class FuelGaugeTests
    {
        [Fact]
        public void ViewModelTellsBindingsOfChangesOnly()
        {
            // The view model type is found by name in JSHelper's assembly and reached through
            // reflection.
            var type = typeof(JSHelper).Assembly.GetType("FuelGauge.ViewModels.AppViewModel");
            var model = (INotifyPropertyChanged)type.GetProperty("Instance").GetValue(null);
            var changed = new List<string>();
            model.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            type.GetProperty("NewInstaller").SetValue(model, "setup.exe");
            // Setting the same value again must not raise PropertyChanged, so only one name is
            // recorded.
            type.GetProperty("NewInstaller").SetValue(model, "setup.exe");
            Assert.Equal(new[] { "NewInstaller" }, changed);
        }

        [Fact]
        public void ScriptsReachThePageService()
        {
            Assert.Equal("angular.element(document).injector().get('cefglueService').setLocale('de-DE');", JSHelper.setLocale("de-DE"));
            Assert.StartsWith("return ", JSHelper.getLocale());
            Assert.EndsWith(".translateOnce('Play', 'fr');", JSHelper.translate("Play", "fr"));
            // The apostrophe is escaped with a backslash so the text stays inside the
            // single-quoted script argument.
            Assert.EndsWith(".translateOnce('Don\\'t stop', 'en');", JSHelper.translate("Don't stop", "en"));
        }
    }
}
