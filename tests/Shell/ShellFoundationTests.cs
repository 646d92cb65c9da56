/*
 * Tests parts of the Shell's foundation one at a time: how the mediator delivers messages to
 * attributed private sinks, and how it drops colleagues that have been garbage-collected. It also
 * tests the work queue's order, error reporting and stopping; the error reporting service's
 * replies and resets over a mediator; and deep cloning of a device model. The nested classes are
 * colleagues and a recorder that keep what reaches them in public lists, which the tests then
 * assert on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.Shell
{
    public class ShellFoundationTests
    {
        /// <summary>
        /// Its only sink is private and declared on this class, so a DerivedColleague reaches it
        /// only if the mediator also looks for sinks on base types.
        /// </summary>
        private class BaseColleague
        {
            public readonly List<string> Received = new List<string>();

            [MediatorMessageSink("ShellFoundationTests.Message")]
            private void OnMessage(string message)
            {
                Received.Add(message);
            }
        }

        /// <summary>
        /// Declares nothing, so every message it gets must come through the inherited private sink.
        /// </summary>
        private class DerivedColleague : BaseColleague
        {
        }

        /// <summary>
        /// Keeps each ReportErrorsMessageBag broadcast on the mediator it is registered with, in
        /// arrival order, so a test can look at the latest bag or search all of them.
        /// </summary>
        private class ErrorsCollector
        {
            public readonly List<ReportErrorsMessageBag> Bags = new List<ReportErrorsMessageBag>();

            [MediatorMessageSink("ReportErrorsMessageBag")]
            private void OnErrors(ReportErrorsMessageBag bag)
            {
                Bags.Add(bag);
            }
        }

        /// <summary>
        /// Handed to the work queue as its error service; keeps only each exception's message,
        /// dropping description and criticality, which is all the queue test compares.
        /// </summary>
        private class ErrorRecorder : IErrorReportingService
        {
            public readonly List<string> Errors = new List<string>();

            public void ReportError(Exception ex, string description, bool critical = true)
            {
                Errors.Add(ex.Message);
            }
        }

        [Fact]
        public void TheMediatorReachesAPrivateSinkOfABaseClass_AndNoLongerACollectedColleague()
        {
            var colleague = new DerivedColleague();
            Mediator.Instance.Register(colleague);
            Mediator.Instance.NotifyColleagues("ShellFoundationTests.Message", "first");
            Assert.Equal(new[] { "first" }, colleague.Received);

            // The second colleague is created and registered on its own thread, so once the thread
            // ends no local of this method still refers to it and the collections below can
            // reclaim it.
            var received = new List<string>();
            var registration = new Thread(() =>
            {
                var temporary = new DerivedColleague();
                Mediator.Instance.Register(temporary);
                Mediator.Instance.NotifyColleagues("ShellFoundationTests.Message", "second");
                received.AddRange(temporary.Received);
            });
            registration.Start();
            registration.Join();
            // Collect, wait for finalizers, collect again, so objects freed only after
            // finalization are gone as well before the next notification.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // The third message must still reach the first colleague after the temporary one was
            // collected; received was copied inside the thread, so it holds exactly what the
            // temporary colleague got while alive.
            Mediator.Instance.NotifyColleagues("ShellFoundationTests.Message", "third");
            Assert.Equal(new[] { "second" }, received);
            Assert.Equal(new[] { "first", "second", "third" }, colleague.Received);
            // Keeps the first colleague reachable until after the third notification, so a
            // mediator that holds colleagues weakly cannot lose it to the collections above.
            GC.KeepAlive(colleague);
        }

        [Fact]
        public void TheWorkQueueRunsWorkInOrder_ReportsAFailureAndGoesOn_AndFinishesTheQueueOnStop()
        {
            var errors = new ErrorRecorder();
            var queue = new WorkQueue(null, errors);
            var done = new List<int>();
            var thirdRan = new ManualResetEventSlim();
            queue.AddWork(() => done.Add(1));
            queue.AddWork(() => { throw new InvalidOperationException("item 2 failed"); });
            // Item 3 queues a fifth item that sleeps 200 ms, then signals; Stop is called right
            // after that signal, while item 5 may still be queued or running, so 5 in done shows
            // Stop lets queued work finish.
            queue.AddWork(() => { done.Add(3); queue.AddWork(() => { Thread.Sleep(200); done.Add(5); }); thirdRan.Set(); });
            queue.AddWork(() => done.Add(4));

            queue.Start();
            thirdRan.Wait();
            queue.Stop();
            // Added after Stop; the expected list has no 6, so this work must not have run by the
            // time of the check.
            queue.AddWork(() => done.Add(6));

            // Item 2's exception does not stop the queue: 3 and 4 follow, and 5, queued by item 3
            // after 4 was already waiting, comes last.
            Assert.Equal(new[] { 1, 3, 4, 5 }, done);
            Assert.Equal(new[] { "item 2 failed" }, errors.Errors);
        }

        [Fact]
        public void ErrorsAreAnsweredAndResetThroughTheMediator_CriticalOnesOnlyWhenShowExceptionsIsOn()
        {
            var mediator = new MediatorFacade();
            var collector = new ErrorsCollector();
            mediator.Register(collector);
            // Both services share one mediator and differ only in ShowExceptions, read from a fake
            // configuration built from an anonymous object.
            var hidden = new ErrorReportingService(Fake<IConfiguration>.Of(new { ShowExceptions = false }), mediator);
            var shown = new ErrorReportingService(Fake<IConfiguration>.Of(new { ShowExceptions = true }), mediator);
            // The Guid suffixes make the titles unique, so a bag carrying errors from elsewhere
            // cannot match by chance.
            var deviceError = "device " + Guid.NewGuid();
            var internalError = "internal " + Guid.NewGuid();
            // Looks only at the latest bag, that is, the one broadcast most recently on the
            // mediator.
            Func<string, bool> reported = title => collector.Bags.Last().Errors.Any(e => e.Title == title);

            // The description argument becomes an error's Title and the exception message its
            // Description, as the check below shows; critical defaults to true here.
            hidden.ReportError(new Exception("lost"), internalError);
            hidden.ReportError(new Exception("not answering"), deviceError, false);
            mediator.NotifyColleagues("RequestErrorsMessageBag", new RequestErrorsMessageBag());
            Assert.Contains(collector.Bags, b => b.Errors.Any(e => e.Title == deviceError && e.Description == "not answering" && !e.Critical));
            // The critical error reported while ShowExceptions is off appears in no bag, not even
            // in the reply to the request.
            Assert.DoesNotContain(collector.Bags, b => b.Errors.Any(e => e.Title == internalError));

            shown.ReportError(new Exception("failed"), internalError);
            // With ShowExceptions on, the same kind of critical report is broadcast at once, with
            // no request needed.
            Assert.True(reported(internalError));

            // Cleared so the check after the reset sees only bags sent from here on.
            collector.Bags.Clear();
            mediator.NotifyColleagues("RequestErrorsResetMessageBag", new RequestErrorsResetMessageBag());
            mediator.NotifyColleagues("RequestErrorsMessageBag", new RequestErrorsMessageBag());
            // After the reset, neither the non-critical nor the critical error appears in any bag
            // sent in reply to the new request.
            Assert.DoesNotContain(collector.Bags, b => b.Errors.Any(e => e.Title == deviceError || e.Title == internalError));
            // Keeps both services reachable until the last request has been answered, so a
            // mediator that holds colleagues weakly still reaches them.
            GC.KeepAlive(hidden);
            GC.KeepAlive(shown);
        }

        /// <summary>
        /// The model holds one setting of each subtype plus nested lists, so the clone must rebuild
        /// derived types and collections, not just copy the top-level object.
        /// </summary>
        [Fact]
        public void ADeviceModelWithEveryKindOfSettingSurvivesTheDeepCopy()
        {
            var group = new SettingsGroup { Id = Guid.NewGuid(), Name = "Headset", DefaultExpanded = true };
            group.Settings.Add(new BoolSetting { Id = Guid.NewGuid(), Name = "Voice guidance", Value = true, Enabled = true });
            group.Settings.Add(new ListSetting { Name = "Softphone", Values = new List<string> { "A", "B" }, Value = "B" });
            group.Settings.Add(new TextSetting { Name = "Name", Value = "Desk", MinLength = 1, MaxLength = 30, RegexPattern = ".*" });
            group.Settings.Add(new FilePickerSetting { Name = "Ringtone", FileName = "ring.wav", FilterIndex = 2, CheckFileExists = true });
            group.Settings.Add(new StaticTextSetting { Name = "Firmware", Text = "1.2.3", IsProtected = true });
            group.Settings.Add(new ButtonSetting { Name = "Pairing list", ButtonText = "Clear", CanInvoke = true });
            var model = new DeviceDataModel
            {
                Id = 42,
                Name = "SPEAK 810",
                ThumbnailImageUri = new Uri("http://localhost/UnknownDevice_80x80.png"),
                BatteryStatus = new BatteryStatus { PercentageLevel = 80, Charging = true },
                PairingList = new List<PairedDevice> { new PairedDevice { ProductName = "Headset", SerialNumber = "S1", LastTimeConnected = new DateTime(2026, 12, 1) } },
                SettingsGroup = new List<SettingsGroup> { group },
                SoftphoneStatusCollection = new List<SoftphoneStatus> { new SoftphoneStatus { SoftphoneName = "Phone", IntegrationState = new SoftphoneIntegrationState { Connected = true } } }
            };

            var copy = ObjectHelper.DeepClone(model);

            Assert.NotSame(model, copy);
            Assert.Equal(42, copy.Id);
            // Equal rather than Same: Uri compares by value.
            Assert.Equal(model.ThumbnailImageUri, copy.ThumbnailImageUri);
            Assert.Equal(80, copy.BatteryStatus.PercentageLevel);
            Assert.Equal("S1", copy.PairingList.Single().SerialNumber);
            Assert.True(copy.SoftphoneStatusCollection.Single().IntegrationState.Connected);
            var settings = copy.SettingsGroup.Single().Settings;
            // Comparing the runtime types in order shows each setting keeps its derived type and
            // its position in the list.
            Assert.Equal(group.Settings.Select(s => s.GetType()), settings.Select(s => s.GetType()));
            Assert.True(((BoolSetting)settings[0]).Value);
            Assert.Equal(new[] { "A", "B" }, ((ListSetting)settings[1]).Values);
            Assert.Equal(30, ((TextSetting)settings[2]).MaxLength);
            Assert.Equal("ring.wav", ((FilePickerSetting)settings[3]).FileName);
            Assert.True(settings[4].IsProtected);
            Assert.Equal("Clear", ((ButtonSetting)settings[5]).ButtonText);
        }
    }
}
