/*
 * Tests run against the shared tray host. The first checks the host's status tooltip text, then
 * checks that a fresh service started while the default settings file is moved away reports no
 * presentation and no tooltip. The second checks that the tablet mode, speaker notes and list
 * clearing sent through the service show up on the "Base 1" PresenterTablet.
 */
using System;
using System.IO;
using Lorvator.Data;
using Lorvator.Remotes;
using Lorvator.Services;
using Xunit;

namespace Lorvator.Tests
{
    public class StandInTests : TrayTest
    {
        public StandInTests(TrayFixture tray) : base(tray) { }

        [Fact]
        public void TheTraySessionNeedsAConfiguredHostWhoseStatusIsTheTooltip()
        {
            // The tooltip is five lines joined with Environment.NewLine, read from the fixture's
            // running service.
            Assert.Equal(string.Join(Environment.NewLine, "Session: 7", "Channel: 41", "Signal: 12", "Other Hosts: False", "Version: 3.10"), Service.StatusToolTip);

            string file = Path.Combine(Lorvator.ActionPoint.ActionPoint.AssemblyDirectory, PresentationSettings.DefaultFileName);
            // The finally block moves the file back, so later tests in the collection still find
            // the default settings.
            File.Move(file, file + ".away");
            try
            {
                LorvatorService service = Ui(() => new LorvatorService());
                Ui(() => service.StartPresentation(LorvatorService.ServiceID, null));
                // Without the settings file there is no configured host, so the presentation state
                // stays None.
                Assert.Equal(PresentationState.None, service.GetPresentationStatus().PresentationState);
                Assert.Null(service.StatusToolTip);
            }
            finally
            {
                File.Move(file + ".away", file);
            }
        }

        [Fact]
        public void ThePresenterTabletKeepsWhatItIsSent()
        {
            Ui(() => Service.StartPresentation(App, PresentationSettings.FromDefaultFile()));
            PresenterTablet tablet = PresenterTablet.Of("Base 1");
            // The list is seeded first so that the later clear is observable.
            tablet.List.Add("word");
            Ui(() => Service.Q7SetTabletMode(App, true));
            // Passing true adds the Keyboard flag to Enhanced, and passing false leaves only
            // Enhanced.
            Assert.Equal(TabletMode.Enhanced | TabletMode.Keyboard, tablet.Mode);
            Ui(() => Service.Q7SetTabletMode(App, false));
            Assert.Equal(TabletMode.Enhanced, tablet.Mode);
            Ui(() => Service.Q7ShowSpeakerNotes(App, "Slow down"));
            Assert.Equal("Slow down", tablet.SpeakerNotes);
            Ui(() => Service.Q7ClearList(App));
            Assert.Empty(tablet.List);
        }
    }
}
