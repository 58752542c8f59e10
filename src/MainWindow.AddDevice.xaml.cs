/*
 * Manages the background device-connection thread and two portal actions: registering the
 * connected device and dispatching it under a batch number. The connection methods share
 * `connectionFactory`, `ConnectionThread`, `DeviceConnectionLive`, `BreakOutOfConnectionLoop` and
 * `PauseDeviceConnectionThread`, and start a new `ConnectionDoWork` thread only when no earlier
 * one is alive. Adding a device pauses that thread and shows a wait panel. A `BackgroundWorker`
 * then posts the device to the portal, rereads product info and refreshes the UI through the
 * dispatcher, and finally unpauses the thread. Dispatching goes through the `Batch` dialog when no
 * batch is set, and its callback either dispatches or lists dispatch groups.
 */
using DeviceManager.WPF.Controls.Batch;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Tears down the current connection and starts a fresh connection thread, choosing among
		/// three cases: a map opened offline, a live connection, or neither.
		/// </summary>
		public void ReconnectDeviceAfterMapLoad()
		{
			try
			{
				// In offline-map mode the existing factory is always dropped and a restart is
				// attempted.
				if (isMapOpenedOffline)
				{
					BreakOutOfConnectionLoop = true;

					if (connectionFactory is not null)
					{
						connectionFactory.Disconnect();
						DeviceConnectionLive = false;
					}

					connectionFactory = null;

					// A new thread starts only if the previous one has finished, so two connection
					// threads never run at once. If the old thread is still alive, the break flag
					// stays raised and no thread is started here.
					if (ConnectionThread is null || ConnectionThread.IsAlive == false)
					{
						BreakOutOfConnectionLoop = false;

						ConnectionThread = new Thread(ConnectionDoWork)
						{
							IsBackground = true
						};

						ConnectionThread.Start();
					}
				}
				else
				{
					// With a live connection, offline mode and the stored map path are cleared and
					// the UI shows disconnected.
					if (connectionFactory is not null && DeviceConnectionLive == true)
					{
						BreakOutOfConnectionLoop = true;

						isMapOpenedOffline = false;

						mapPathDetail = "";

						SetConnectionImage("disconnected");

						// The connection is only torn down and restarted while the device
						// controller panel is visible; otherwise only the flag and UI changes
						// above take effect.
						if (deviceControllerPanel.IsVisible)
						{
							if (connectionFactory is not null)
							{
								connectionFactory.Disconnect();
							}

							connectionFactory = null;

							if (ConnectionThread is null || ConnectionThread.IsAlive == false)
							{
								BreakOutOfConnectionLoop = false;

								ConnectionThread = new Thread(ConnectionDoWork)
								{
									IsBackground = true
								};

								ConnectionThread.Start();
							}
						}
					}
					else
					{
						BreakOutOfConnectionLoop = true;

						if (connectionFactory is not null)
						{
							connectionFactory.Disconnect();
							DeviceConnectionLive = false;
						}

						connectionFactory = null;

						if (ConnectionThread is null || ConnectionThread.IsAlive == false)
						{
							BreakOutOfConnectionLoop = false;

							ConnectionThread = new Thread(ConnectionDoWork)
							{
								IsBackground = true
							};

							ConnectionThread.Start();
						}
					}
				}
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Unlike `ReconnectDeviceAfterMapLoad`, the first two branches only stop the current
		/// session and start no thread, so a restart needs a later call that reaches the third
		/// branch.
		/// </summary>
		public void ReconnectDevice()
		{
			try
			{
				if ((connectionFactory is not null) && (DeviceConnectionLive == true))
				{
					// Clears any pause before raising the break flag.
					if (PauseDeviceConnectionThread)
						PauseDeviceConnectionThread = false;

					BreakOutOfConnectionLoop = true;
					// Waits briefly after raising the break flag before marking the connection as
					// not live.
					Thread.Sleep(100);

					DeviceConnectionLive = false;

					SetConnectionImage("disconnected");
				}
				else if ((connectionFactory is null) && (ConnectionThread is not null) && (ConnectionThread.IsAlive == true))
				{
					if (PauseDeviceConnectionThread)
						PauseDeviceConnectionThread = false;

					BreakOutOfConnectionLoop = true;

					DeviceConnectionLive = false;

					SetConnectionImage("disconnected");
				}
				else
				{
					if (connectionFactory is not null)
					{
						BreakOutOfConnectionLoop = true;

						connectionFactory.Disconnect();
						DeviceConnectionLive = false;
					}

					connectionFactory = null;

					// This branch, like the others, only starts a new thread once the previous
					// thread has exited.
					if (ConnectionThread is null || ConnectionThread.IsAlive == false)
					{
						BreakOutOfConnectionLoop = false;

						ConnectionThread = new Thread(ConnectionDoWork)
						{
							IsBackground = true
						};

						ConnectionThread.Start();
					}
				}
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Runs on the UI thread and returns right away. The portal call runs in
		/// `PerformAddDeviceTask` on a worker, and `WorkerCompleted` runs when it ends.
		/// </summary>
		private void PerformAddDevice()
		{
			try
			{
				// Pauses the connection thread so it does not run while the device is being
				// registered. `PerformAddDeviceTask` clears the pause when it finishes.
				PauseDeviceConnectionThread = true;

				this.Dispatcher.Invoke(() =>
				{
				});

				this.Dispatcher.Invoke(() =>
				{
					statusLabel.Content = "Opening Device...";

					loadingPleaseWaitPanelText.Text = "Opening Device...";
					loadingPleaseWaitPanel.Visibility = Visibility.Visible;
				});

				var addDeviceWorker = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};

				addDeviceWorker.DoWork += delegate
				{
					PerformAddDeviceTask();
				};

				addDeviceWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);

				addDeviceWorker.RunWorkerAsync();
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Runs on the worker thread, so every UI access goes through `Dispatcher.Invoke`. On
		/// success it rereads product info through the current `connectionFactory` before
		/// refreshing portal details and the screen.
		/// </summary>
		public void PerformAddDeviceTask()
		{
			try
			{
				dynamic deviceModel = new ExpandoObject();

				// Builds four space-separated, zero-padded groups with the highest-numbered serial
				// byte first. For example, bytes 3, 12, 255, 7 (Number3 down to Number0) give "003
				// 012 255 007".
				deviceModel.SerialNo = $"{ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0')} " +
											$"{ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0')} " +
											$"{ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0')} " +
											$"{ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0')}";

				deviceModel.HardwareReleaseTypeID = ProductInfo.CalculatedHardwareReleaseID;
				deviceModel.MemberID = SessionMember.MemberID;
				deviceModel.SoftwareDetails = $"{ApplicationBranding.TunerName} Device Manager V{ReleaseVersion}.{ChangeSetNo}{DevelopmentNo}";
				// Both lock fields default to 0 and are set from `ProductInfo` only when its value
				// is non-zero.
				deviceModel.FirmwareTypeLocked = 0;
				deviceModel.FirmwareNumberLocked = 0;

				if (ProductInfo.FirmwareTypeLocked != 0)
				{
					deviceModel.FirmwareTypeLocked = ProductInfo.FirmwareTypeLocked;
				}

				if (ProductInfo.FirmwareNumberLocked != 0)
				{
					deviceModel.FirmwareNumberLocked = ProductInfo.FirmwareNumberLocked;
				}

				string input_json = JsonConvert.SerializeObject(deviceModel);

				var httpWebRequest = WebRequest.Create($"{ApplicationBranding.PortalURL}/softwarecontroller/addDevice") as HttpWebRequest;

				httpWebRequest.ContentType = "application/json";

				httpWebRequest.Headers.Add("apikey", appAPIKey);
				// Each request sends the app API key as a custom header and the auth key as Basic
				// authorization.
				httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

				httpWebRequest.Method = "POST";

				using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
				{
					streamWriter.Write(input_json);
				}

				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
					{
						var resultData = JsonConvert.DeserializeObject<ResponseDTO>(streamReader.ReadToEnd());

						// A reply with `Success` false is shown to the user with the portal's own
						// message and changes no device state.
						if (resultData.Success)
						{
							ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));

							// Passes false for `isConnectionThread` because this call comes from
							// the add-device worker, not the connection thread.
							GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

							this.Dispatcher.Invoke(() =>
							{
								ProcessProductDetails(ProductInfo);

								SetScreenAccess();

								SetConnectionImage("connected");

								LoadCompleted = true;

								MessageBox.Show(Application.Current.MainWindow, "The device was added successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
							});
						}
						else
						{
							this.Dispatcher.Invoke(() =>
							{
								MessageBox.Show(Application.Current.MainWindow, resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());

				// On any failure, whether network, deserialization or device read, the UI is
				// refreshed from whatever product info is held and marked disconnected, and the
				// break flag is raised.
				this.Dispatcher.Invoke(() =>
				{
					if (ProductInfo is not null)
					{
						ProcessProductDetails(ProductInfo);

						SetConnectionImage("disconnected");

						LoadCompleted = true;
					}

					BreakOutOfConnectionLoop = true;

					MessageBox.Show(Application.Current.MainWindow, "An error occured adding the device to the system. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				});
			}

			// Runs after both success and failure, so the connection thread is unpaused either
			// way.
			PauseDeviceConnectionThread = false;
		}

		/// <summary>
		/// Leaves `ConnectedDeviceDetails` null when the serial is exactly "255 255 255 255" or
		/// when the portal lookup throws.
		/// </summary>
		public void GetConnectedDeviceDetails(string serialNumber, string boardSerialNo, int hardwareReleaseTypeID, bool isConnectionThread)
		{
			try
			{
				// Clears the details first, so stale details from an earlier device never remain
				// after a skipped or failed lookup.
				ConnectedDeviceDetails = null;

				if (serialNumber != "255 255 255 255")
				{
					ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(ApplicationBranding.PortalURL, serialNumber, boardSerialNo, hardwareReleaseTypeID, appAPIKey, appAuthKey, isConnectionThread);
				}
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());

				ConnectedDeviceDetails = null;
			}
		}

		private void SetBatchNoButton_Click(object sender, RoutedEventArgs e)
		{
			// Passes false so the dialog's callback only stores the batch number and reloads the
			// dispatch group list.
			var batchWindow = new Batch(SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, false);
			batchWindow.Owner = this;
			batchWindow.ShowDialog();
		}

		private void dispatchDeviceButton_Click(object sender, RoutedEventArgs e)
		{
			// A batch number of "0" means none has been set, so the dialog is opened with the
			// dispatch flag set and dispatch continues from its callback.
			if (sessionBatchNo == "0")
			{
				var batchWindow = new Batch(SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, true);
				batchWindow.Owner = this;
				batchWindow.ShowDialog();
			}
			else
			{
				PerformDispatchToTalvaTra();
			}
		}

		/// <summary>
		/// Callback from the `Batch` dialog. The batch number is stored for the session before the
		/// flag chooses between dispatching now and refreshing the dispatch group list.
		/// </summary>
		public void SetBatchNoAndDispatchToTalvaTra(string batchNo, bool dispatchDevice)
		{
			sessionBatchNo = batchNo;

			if (dispatchDevice)
			{
				PerformDispatchToTalvaTra();
			}
			else
			{
				ListManufacturerDispatchGroupData();
			}
		}

		/// <summary>
		/// Follows the same pattern as `PerformAddDevice`: show the wait panel, run the task on a
		/// `BackgroundWorker`, then let `WorkerCompleted` run when it ends.
		/// </summary>
		private void PerformDispatchToTalvaTra()
		{
			try
			{
				this.Dispatcher.Invoke(() =>
				{
					loadingPleaseWaitPanelText.Text = "Dispatching device...";
					loadingPleaseWaitPanel.Visibility = Visibility.Visible;
				});

				var dispatchWorker = new BackgroundWorker
				{
					WorkerReportsProgress = true
				};

				dispatchWorker.DoWork += delegate
				{
					PerformDispatchToTalvaTraTask();
				};

				dispatchWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);

				dispatchWorker.RunWorkerAsync();
			}
			catch (Exception ex)
			{
				TuningFactory.LogError(ex.ToString());
			}
		}
	}
}
