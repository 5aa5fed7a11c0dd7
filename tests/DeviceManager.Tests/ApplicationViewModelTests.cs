using System.Collections.Generic;
using DeviceManager.WPF.ViewModel;
using Xunit;

namespace DeviceManager.Tests
{
    // The digital panels bind to these readings: a changed reading is announced once, a repeated one not at all.
    public class ApplicationViewModelTests
    {
        [Fact]
        public void ChangedReadingIsAnnouncedOnceAndARepeatNotAtAll()
        {
            var model = new ApplicationViewModel();
            var raised = new List<string>();
            model.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            model.RPM = 3500;
            model.RPM = 3500;
            model.Battery = 12.4;
            model.Battery = 12.4;
            model.Language = "English";

            Assert.Equal(new[] { "RPM", "Battery" }, raised);
            Assert.Equal(3500, model.Application.RPM);
        }
    }
}
