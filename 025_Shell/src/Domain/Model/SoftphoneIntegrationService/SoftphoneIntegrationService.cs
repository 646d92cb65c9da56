/*
 * Keeps one data model for each softphone integration part and passes device, focus, configuration
 * and settings changes between those parts and the rest of the shell. Start and Stop only put
 * their work on the work queue. The started work subscribes to scanner and part events, starts the
 * parts that may run, creates a model for each of them, and then replays the devices already
 * attached. Part property changes are copied into the model with the same Id under a lock on the
 * model list, and most handlers then raise SoftphoneIntegrationChanged. A count of attached
 * telephony devices controls presence, which is on only while fewer than two are attached and
 * configuration allows it. Mediator messages either ask for cloned models or push one changed
 * setting into every part that exposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.SoftphoneIntegrationService.Helpers;
using Shell.Domain.Synchronization;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using SoftphoneIntegrationPartInterface;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using UsbHidDeviceIdentifierEx;
using SoftphoneSettingsInterface;
using SoftphoneSettingsInterface.Settings;

namespace Shell.Domain.Model.SoftphoneIntegrationService {

    /// <summary>
    /// Implements ISoftphoneIntegrationService. The constructor registers the instance with the
    /// mediator, which is the only way the two private methods marked MediatorMessageSink are
    /// reached.
    /// </summary>
    public class SoftphoneIntegrationService : ISoftphoneIntegrationService {

        /// <summary>
        /// Holds at most one model per part Id, because StartSoftphoneIntegrationPart adds a model
        /// only when none has that Id. Nothing here ever removes a model. The list is also the lock
        /// object, and every read or write of the models happens inside lock on it. This matters
        /// because part events can arrive on any thread.
        /// </summary>
        private IList<SoftphoneIntegrationDataModel> softphoneIntegrationModels;
        private IUsbDeviceScanner deviceScanner;
        private IMEFParts mefParts;
        private IErrorReportingService errorReportingService;
        private IDevicePluginService devicePluginService;
        private IConfiguration configuration;
        /// <summary>
        /// Counts attached devices for which DeviceUsbPathHelper returned a non-null path list. It
        /// is reset to 0 in Start, increased in DeviceAdded, and decreased in DeviceRemoved but
        /// never below 0. Presence needs the value to be below 2: with 0 or 1 devices it can be on,
        /// with 2 or more it is off.
        /// </summary>
        private int telephonyDeviceCount;
        /// <summary>
        /// Start and Stop hand their bodies to this queue, so both calls return before the parts
        /// have actually started or stopped.
        /// </summary>
        private readonly IWorkQueue workQueue;
        private IMediatorFacade mediatorFacade;



        /// <summary>
        /// Construction already subscribes to configuration changes and registers with the
        /// mediator, so those callbacks can fire before Start. Until then the model list is empty
        /// and no part is started, so they find nothing to act on.
        /// </summary>
        public SoftphoneIntegrationService(IMEFParts mefParts,
                                            IWorkQueue workQueue,
                                            IMediatorFacade mediatorFacade,
                                            IUsbDeviceScanner usbDeviceScanner,
                                            IErrorReportingService errorReportingService,
                                            IDevicePluginService devicePluginService,
                                            IConfiguration configuration) {
            this.mefParts = mefParts;
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.deviceScanner = usbDeviceScanner;
            this.errorReportingService = errorReportingService;
            this.devicePluginService = devicePluginService;
            this.configuration = configuration;

            this.configuration.ConfigurationChanged += new ConfigurationChangedHandler(OnConfigurationChanged);

            softphoneIntegrationModels = new List<SoftphoneIntegrationDataModel>();

            this.mediatorFacade.Register(this);
        }

        /// <summary>
        /// Unregistering happens only when the garbage collector finalizes the instance, on the
        /// finalizer thread. The class has no other teardown for the mediator registration.
        /// </summary>
        ~SoftphoneIntegrationService() {
            this.mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Raised with no arguments, so a listener has to call GetClonedIntegrationDataModels to
        /// see the new state. Every caller raises it after releasing the model lock.
        /// </summary>
        public event SoftphoneIntegrationChangedHandler SoftphoneIntegrationChanged;

        public void Start() {
            Action startAction = (() => {
                Logger.Write("Starting the Softphone Integration Service");

                // Resetting before the attached devices are replayed means every device present at
                // Start is counted again from zero.
                telephonyDeviceCount = 0;

                // The scanner handlers are attached before the parts start and before the replay,
                // so devices plugged in while the service is running reach DeviceAdded and
                // DeviceRemoved.
                deviceScanner.FenlarioUsbHidDeviceAdded += DeviceAdded;
                deviceScanner.FenlarioUsbHidDeviceRemoved += DeviceRemoved;

                // Handlers are hooked before any part is started, so property changes a part
                // raises during its own Start are already seen. The cast to INotifyPropertyChanged
                // is not checked, so every part must implement that interface.
                foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                    ((INotifyPropertyChanged) softphoneIntegrationPart).PropertyChanged +=
                        OnSoftphoneIntegrationPropertyChanged;

                    softphoneIntegrationPart.ExceptionFromWorkerThread += OnSoftphoneIntegrationPartOnExceptionFromWorkerThread;
                }

                // Runs on the work queue as the last step of the start work, after all handlers
                // are in place.
                StartSoftphoneIntegrationsIfSoftphoneIsInstalled();
            });

            workQueue.AddWork(startAction);
        }

        /// <summary>
        /// Logs the exception and reports it with the flag true. The device handlers below report
        /// their per-part failures with false instead.
        /// </summary>
        private void OnSoftphoneIntegrationPartOnExceptionFromWorkerThread(ISoftphoneIntegrationPart sender, Exception exception) {
            Logger.Write(exception, "SoftphoneIntegrationService.OnSoftphoneIntegrationPartOnExceptionFromWorkerThread: Got an exception");
            errorReportingService.ReportError(exception, "SoftphoneIntegrationService.OnSoftphoneIntegrationPartOnExceptionFromWorkerThread exception", true);
        }

        /// <summary>
        /// Detaches the scanner first so no device event reaches a part while it shuts down. Only
        /// parts with IsStarted are stopped, but handlers are removed from every part. The model
        /// list and the device count are left as they are. Start resets the count later.
        /// </summary>
        public void Stop() {
            Action stopAction = (() => {
                Logger.Write("Entering SoftphoneIntegrationService.Stop");
                deviceScanner.FenlarioUsbHidDeviceAdded -= DeviceAdded;
                deviceScanner.FenlarioUsbHidDeviceRemoved -= DeviceRemoved;
                foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                    // Each part has its own try, so one failing part does not keep the others from
                    // stopping. If a part's Stop throws, its own handler removal in the same try
                    // is skipped.
                    try {
                        if (softphoneIntegrationPart.IsStarted) {
                            Logger.Write("SoftphoneIntegrationService.Stop. Now stopping " + softphoneIntegrationPart.SoftphoneName);

                            softphoneIntegrationPart.Stop();

                            Logger.Write("SoftphoneIntegrationService.Stop. " + softphoneIntegrationPart.SoftphoneName + " stopped");
                        }

                        ((INotifyPropertyChanged) softphoneIntegrationPart).PropertyChanged -=
                            OnSoftphoneIntegrationPropertyChanged;

                        softphoneIntegrationPart.ExceptionFromWorkerThread -= OnSoftphoneIntegrationPartOnExceptionFromWorkerThread;
                    } catch (Exception e) {
                        // Only the message is logged here; unlike the other handlers, nothing goes
                        // to the error reporting service.
                        Logger.Write(string.Format("Got an exception in SoftphoneIntegrationService.Stop: {0}", e.Message));
                    }
                }
            });

            workQueue.AddWork(stopAction);
        }

        /// <summary>
        /// Runs on the caller's thread, not on the work queue. Only parts with an installed
        /// softphone receive the id. Every model receives it, including models of parts started
        /// only because AllSoftphoneIntegrations is set.
        /// </summary>
        public void SoftphoneInFocus(Guid id) {
            Logger.Write(string.Format("Softphone in focus = {0}", id.ToString()));
            foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                if (softphoneIntegrationPart.IsSoftphoneInstalled) {
                    softphoneIntegrationPart.SoftphoneInFocus = id;
                }
            }

            lock (softphoneIntegrationModels) {
                foreach (var softphoneIntegrationModel in softphoneIntegrationModels) {
                    softphoneIntegrationModel.SoftphoneInFocus = id;
                }
            }
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Each model is passed to ObjectHelper.DeepClone while the lock is held, and the results
        /// go into a new list. The internal list itself is never handed to callers.
        /// </summary>
        public IEnumerable<SoftphoneIntegrationDataModel> GetClonedIntegrationDataModels() {
            var clonedIntegrationDataModel = new List<SoftphoneIntegrationDataModel>();

            lock (softphoneIntegrationModels) {
                foreach (var softphoneIntegrationModel in softphoneIntegrationModels) {
                    var dto = ObjectHelper.DeepClone(softphoneIntegrationModel);
                    clonedIntegrationDataModel.Add(dto);
                }
            }

            return (clonedIntegrationDataModel);
        }


        /// <summary>
        /// Matches part property names as literal strings. Property names not listed here are
        /// ignored, and a part property renamed without changing its case here is no longer copied
        /// into the model.
        /// </summary>
        private void OnSoftphoneIntegrationPropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
                case "IsCallControlDeviceSupported":
                    OnIsCallControlDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsAudioInputDeviceSupported":
                    OnIsAudioInputDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsAudioOutputDeviceSupported":
                    OnIsAudioOutputDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "AudioInputDevice":
                    OnAudioInputDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "AudioOutputDevice":
                    OnAudioOutputDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "CallControlDevice":
                    OnCallControlDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "CurrentIntegrationState":
                    OnStateChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsSoftphoneInstalled":
                    OnIsInstalledChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "SoftphoneName":
                    OnSoftphoneNameChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "Settings":
                    OnSettingsChanged(sender as ISoftphoneIntegrationPart);
                    break;
            }
        }

        /// <summary>
        /// Called by the configuration event and after every counted device change. It recomputes
        /// presence only for started parts. Example: count 1 with EnablePresence true turns
        /// presence On, count 2 turns it Off whatever the configuration says. Exceptions are logged
        /// and reported with the flag true.
        /// </summary>
        private void OnConfigurationChanged() {
            try {
                foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                    if (softphoneIntegrationPart.IsStarted) {
                        bool enablePresense = (telephonyDeviceCount < 2) && (configuration.EnablePresence);
                        softphoneIntegrationPart.SetPresenceEnabled = enablePresense;
                        Logger.Write(String.Format("SetPresence for {0}: {1}", softphoneIntegrationPart.SoftphoneName, (enablePresense ? "On" : "Off")));
                    }
                }
            } catch (Exception ex) {
                Logger.Write(ex, "Got an exception in SoftphoneIntegrationService.OnConfigurationChanged");
                errorReportingService.ReportError(ex, "Exception in SoftphoneIntegrationService.OnConfigurationChanged", true);
            }
        }

        /// <summary>
        /// Raises SoftphoneIntegrationChanged only when at least one handler is attached.
        /// </summary>
        private void NotifyListenersAboutChange() {
            if (SoftphoneIntegrationChanged != null) {
                SoftphoneIntegrationChanged();
            }
        }

        /// <summary>
        /// Handles only the change to installed. A part whose softphone becomes uninstalled is
        /// neither stopped nor removed here, and its model stays. StartSoftphoneIntegrationPart
        /// adds a model only if the Id has none, but it calls the part's Start again every time.
        /// </summary>
        private void OnIsInstalledChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            if (spIntegrationPart.IsSoftphoneInstalled) {
                StartSoftphoneIntegrationPart(spIntegrationPart);
                NotifyListenersAboutChange();
                devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            }
        }


        /// <summary>
        /// Converts the part's state into the model, logs state details, and writes tracking
        /// entries under the "RI" category. If no model has the part's Id, nothing is updated, but
        /// listeners are still notified.
        /// </summary>
        private void OnStateChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Updating softphone integration state for {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    // Read before the overwrite so the change between the old and the new
                    // connected flag can be detected.
                    var wasConnected = softphoneIntegrationModel.State.Connected;

                    softphoneIntegrationModel.State = SoftphoneIntegrationStateHelper.ConvertState(spIntegrationPart.CurrentIntegrationState);

                    Logger.Write(string.Format("SoftphoneIntegration State: {0} - ({1}). Information: {2}",
                          softphoneIntegrationModel.SoftphoneName,
                         (softphoneIntegrationModel.State.Connected ? "Connected" : "Not connected"),
                          softphoneIntegrationModel.State.Information));
                    // Writes a tracking entry only on the change from not connected to connected,
                    // not on every state update.
                    if ((wasConnected == false) && (softphoneIntegrationModel.State.Connected == true)) {
                        Logger.Write(String.Format("[Track:Softphone Integration.{0}]", softphoneIntegrationModel.SoftphoneName), "RI");
                    }

                    // The count is recomputed inside the lock, so it matches the list just
                    // updated. Example: two models connected and one disconnects gives a logged
                    // count of 1. When the last one disconnects the count is 0 and nothing is
                    // logged.
                    if (wasConnected != softphoneIntegrationModel.State.Connected) {
                        var currentCount = softphoneIntegrationModels.Count(model => model.State.Connected);
                        if (currentCount > 0) {
                            Logger.Write(String.Format("[TrackValue:Softphone Integration.Count,{0}]", currentCount), "RI");
                        }
                    }
                }
            }

            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Unlike the device handlers, a name change also tells devicePluginService, and it does so
        /// even when no model was found.
        /// </summary>
        private void OnSoftphoneNameChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Updating softphone integration softphone name for {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.SoftphoneName = spIntegrationPart.SoftphoneName;
                }
            }

            devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Rebuilds the model's setting groups from the part through ToSoftphoneSettingGroups. A
        /// part that does not implement ISoftphoneSettings leaves the groups unchanged, but
        /// devicePluginService and listeners are still told.
        /// </summary>
        private void OnSettingsChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Updating settings name for {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    var settingsPart = spIntegrationPart as ISoftphoneSettings;

                    if (settingsPart != null) {
                        softphoneIntegrationModel.SoftphoneSettingGroups = settingsPart?.ToSoftphoneSettingGroups();
                    } 
                }
            }

            devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            NotifyListenersAboutChange();
        }



        /// <summary>
        /// This handler and the five below follow the same steps: find the model by the part's Id
        /// under the lock, copy one property, then notify outside the lock. None of them tells
        /// devicePluginService.
        /// </summary>
        private void OnCallControlDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Call Control Device changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.CallControlDevice = spIntegrationPart.CallControlDevice;
                }
            }

            NotifyListenersAboutChange();
        }

        private void OnAudioInputDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Audio input device changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.AudioInputDevice = spIntegrationPart.AudioInputDevice;
                }
            }

            NotifyListenersAboutChange();
        }

        private void OnAudioOutputDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("Audio output device changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.AudioOutputDevice = spIntegrationPart.AudioOutputDevice;
                }
            }

            NotifyListenersAboutChange();
        }

        private void OnIsCallControlDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("IsCallControlDeviceSupported changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    // The model's Supports flags take their values from the part's Is...Supported
                    // properties.
                    softphoneIntegrationModel.SupportsCallControlDevice = spIntegrationPart.IsCallControlDeviceSupported;
                }
            }

            NotifyListenersAboutChange();
        }

        private void OnIsAudioInputDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("IsAudioInputDeviceSupported changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.SupportsAudioInputDevice = spIntegrationPart.IsAudioInputDeviceSupported;
                }
            }

            NotifyListenersAboutChange();
        }

        private void OnIsAudioOutputDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart) {
            Logger.Write(String.Format("IsAudioOutputDeviceSupported changed for softphone integration {0}", spIntegrationPart.Name));

            lock (softphoneIntegrationModels) {
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => spIntegrationPart.Id == model.Id);

                if (softphoneIntegrationModel != null) {
                    softphoneIntegrationModel.SupportsAudioOutputDevice = spIntegrationPart.IsAudioOutputDeviceSupported;
                }
            }

            NotifyListenersAboutChange();
        }



        /// <summary>
        /// Starts the softphone integration plug-ins whose softphone is installed
        /// and passes them the headsets that are already attached
        /// </summary>
        private void StartSoftphoneIntegrationsIfSoftphoneIsInstalled() {
            // One try covers the whole start. If an exception is thrown while starting one part,
            // the later parts are not started, attached devices are not replayed, and listeners
            // are not notified. The exception is then logged and reported.
            try {
                foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                    StartSoftphoneIntegrationPart(softphoneIntegrationPart);
                }

                // Each device already attached goes through DeviceAdded, exactly like a newly
                // plugged device. That sets the device count and hands the paths to the installed
                // parts.
                ReadOnlyCollection<UsbHidDeviceInfo> devices = deviceScanner.AttachedFenlarioHidDevices;

                foreach (UsbHidDeviceInfo deviceInfo in devices) {
                    DeviceAdded(deviceInfo);
                }

                NotifyListenersAboutChange();
            } catch (Exception e) {
                Logger.Write(e, "Got an exception in SoftphoneIntegrationService.StartSoftphoneIntegrationsIfSoftphoneIsInstalled");
                errorReportingService.ReportError(e, "Exception in SoftphoneIntegrationService.StartSoftphoneIntegrationsIfSoftphoneIsInstalled", true);
            }
        }

        /// <summary>
        /// A part whose softphone is not installed is skipped only when AllSoftphoneIntegrations is
        /// false. With it true, such parts are started and get a model. They still receive no
        /// devices or focus, because those calls check IsSoftphoneInstalled.
        /// </summary>
        private void StartSoftphoneIntegrationPart(ISoftphoneIntegrationPart softphoneIntegrationPart) {
            if ((configuration.AllSoftphoneIntegrations == false) &&
               (softphoneIntegrationPart.IsSoftphoneInstalled == false)) {
                // Configured not to handle installation independent. And the softphone is not installed, so skip it.
                return;
            }

            lock (softphoneIntegrationModels) {
                //We cannot trust the state event because it might not have been
                //triggered if the initialization of the IM was done after the XDb
                //connection was opened.
                SoftphoneIntegrationDataModel softphoneIntegrationModel =
                    softphoneIntegrationModels.FirstOrDefault(model => softphoneIntegrationPart.Id == model.Id);

                // The model is created only the first time this Id is started, and every field is
                // copied from the part's current values. Later starts keep the existing model as
                // it is.
                if (softphoneIntegrationModel == null) {
                    var settingsPart = softphoneIntegrationPart as ISoftphoneSettings;
                    softphoneIntegrationModel = new SoftphoneIntegrationDataModel {
                        Name = softphoneIntegrationPart.Name,
                        SoftphoneName = softphoneIntegrationPart.SoftphoneName,
                        Id = softphoneIntegrationPart.Id,
                        State = SoftphoneIntegrationStateHelper.ConvertState(softphoneIntegrationPart.CurrentIntegrationState),
                        SupportsCallControlDevice = softphoneIntegrationPart.IsCallControlDeviceSupported,
                        CallControlDevice = softphoneIntegrationPart.CallControlDevice,
                        SupportsAudioInputDevice = softphoneIntegrationPart.IsAudioInputDeviceSupported,
                        AudioInputDevice = softphoneIntegrationPart.AudioInputDevice,
                        SupportsAudioOutputDevice = softphoneIntegrationPart.IsAudioOutputDeviceSupported,
                        AudioOutputDevice = softphoneIntegrationPart.AudioOutputDevice,
                        SoftphoneSettingGroups = settingsPart?.ToSoftphoneSettingGroups()
                    };

                    softphoneIntegrationModels.Add(softphoneIntegrationModel);
                }
            }

            Logger.Write("Starting " + softphoneIntegrationPart.SoftphoneName + " softphone integration");

            softphoneIntegrationPart.Start();
            // Uses the same rule as OnConfigurationChanged. It is applied after the part's Start
            // with the device count at that moment.
            softphoneIntegrationPart.SetPresenceEnabled = (telephonyDeviceCount < 2) && (configuration.EnablePresence);
        }

        /// <summary>
        /// A null path list means the device is ignored: it is not counted and not passed on.
        /// Example: the first headset raises the count from 0 to 1 and presence may stay on. A
        /// second raises it to 2 and turns presence off for all started parts before the parts are
        /// told about the device.
        /// </summary>
        private void DeviceAdded(UsbHidDeviceInfo deviceinfo) {
            List<String> telephonyDeviceUsbPaths = DeviceUsbPathHelper.TelephonyDeviceUsbPaths(deviceinfo);
            if (telephonyDeviceUsbPaths == null) {
                return;
            }

            telephonyDeviceCount++;

            OnConfigurationChanged();

            foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                if (softphoneIntegrationPart.IsSoftphoneInstalled) {
                    Logger.Write(softphoneIntegrationPart.SoftphoneName + " softphone integration: Adding device " + deviceinfo.Name);

                    // Each part has its own try, so a failing part is logged and reported with the
                    // flag false, and the remaining parts still receive the device.
                    try {
                        softphoneIntegrationPart.DeviceAdded(telephonyDeviceUsbPaths);
                    } catch (Exception e) {
                        Logger.Write("SoftphoneIntegrationService.DeviceAdded. Unable to add device. Exception = " + e.Message);
                        errorReportingService.ReportError(e, "Exception in SoftphoneIntegrationService.DeviceAdded", false);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors DeviceAdded. The count is recomputed before the parts see the removal. Example:
        /// going from 2 devices to 1 lets presence come back on if EnablePresence is set. A removal
        /// at 0 leaves the count at 0.
        /// </summary>
        private void DeviceRemoved(UsbHidDeviceInfo deviceinfo) {
            List<String> telephonyDeviceUsbPaths = DeviceUsbPathHelper.TelephonyDeviceUsbPaths(deviceinfo);
            if (telephonyDeviceUsbPaths == null) {
                return;
            }

            if (telephonyDeviceCount > 0) {
                telephonyDeviceCount--;
            }

            OnConfigurationChanged();

            foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts) {
                if (softphoneIntegrationPart.IsSoftphoneInstalled) {
                    Logger.Write(softphoneIntegrationPart.SoftphoneName + " softphone integration: Removing device " + deviceinfo.Name);

                    try {
                        softphoneIntegrationPart.DeviceRemoved(telephonyDeviceUsbPaths);
                    } catch (Exception e) {
                        Logger.Write("SoftphoneIntegrationService.DeviceRemoved. Unable to remove device. Exception = " + e.Message);
                        errorReportingService.ReportError(e, "Exception in SoftphoneIntegrationService.DeviceRemoved", false);
                    }
                }
            }
        }


        /// <summary>
        /// Answers a request by publishing a ReportSoftphoneSettingsMessageBag through the mediator
        /// instead of returning a value. The reply carries cloned models, so receivers cannot
        /// change the internal models.
        /// </summary>
        [MediatorMessageSink("RequestSoftphoneSettingsMessageBag")]
        private void RequestSoftphoneSettings(RequestSoftphoneSettingsMessageBag bag) {
            ReportSoftphoneSettingsMessageBag reportBag = CreateReportSoftphoneSettingsMessageBag();
            mediatorFacade.NotifyColleagues<ReportSoftphoneSettingsMessageBag>("ReportSoftphoneSettingsMessageBag", reportBag);
        }

        private ReportSoftphoneSettingsMessageBag CreateReportSoftphoneSettingsMessageBag() {
            return new ReportSoftphoneSettingsMessageBag {
                SoftphoneIntegrationModels = GetClonedIntegrationDataModels()
            };
        }

        /// <summary>
        /// Pushes one setting value, read once from the message, into every part that exposes
        /// ISoftphoneSettings and has a setting with that Id. The stored models change here only if
        /// a part then raises a "Settings" property change that OnSettingsChanged handles.
        /// </summary>
        [MediatorMessageSink("UpdateSoftphoneSettingsMessageBag")]
        private void UpdateSoftphoneSettings(UpdateSoftphoneSettingsMessageBag bag) {
            var newSettingValue = bag.SoftphoneSetting.GetValue();


            foreach (var plugin in mefParts.SoftphoneIntegrationParts) {
                var spSettings = plugin as ISoftphoneSettings;
                if (spSettings == null) {
                    continue;
                }

                // Reads the part's current setting groups directly, not the copies kept in the
                // models.
                IEnumerable<SettingsGroup> settingGroups = spSettings.Settings;

                // For one group, returns the settings whose Id equals the Id in the message.
                // Usually that is none or one.
                Func<SettingsGroup, IEnumerable<Setting>> getSettingById =
                    (settingGroup) =>
                        settingGroup.Settings.Where(setting => setting.Id == bag.SoftphoneSetting.Id);

                // SelectMany gives one item for each matching setting, so ChangeSetting runs once
                // per match. Example: an Id found in two groups of one part causes two identical
                // calls, while a part with no match gets none.
                foreach (var groups in settingGroups.SelectMany(getSettingById, (settingGroup, setting) => settingGroup)) {
                    spSettings.ChangeSetting(bag.SoftphoneSetting.Id, newSettingValue);
                }
            }
        }
    }
}
