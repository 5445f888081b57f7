/*
 * Runs one delayed update check on a BackgroundWorker. ScheduleNextCheck stores the due time and
 * the silent flag, then starts the worker if it is idle. The worker polls every two seconds until
 * that time has passed and fetches the notification with a RestSharp GET. The completion handler
 * records the check time, clears the schedule and raises UpdateNotificationEvent. A null
 * notification is raised only for checks that are not silent.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using log4net;
using RestSharp;
using Watermark.Models;

namespace Watermark.Lib;

public delegate void UpdateNotificationHandler(object sender, UpdateNotification notification);

/// <summary>
/// Checks the update file once the scheduled time has come and reports the notification it
/// holds, or null for a failed check that is not silent.
/// </summary>
public interface IUpdateCheckService
{
	event UpdateNotificationHandler UpdateNotificationEvent;

	void ScheduleNextCheck(DateTime time, bool silent);
}


public class UpdateCheckService : IUpdateCheckService
{
	private bool _silent;

	private DateTime? _lastCheck;

	private DateTime? _nextCheck;

	private readonly BackgroundWorker _worker;

	private readonly ILog _log;

	private readonly string _updateEndpoint;

	public event UpdateNotificationHandler UpdateNotificationEvent;

	public DateTime? LastCheck
	{
		get
		{
			return _lastCheck;
		}
		private set
		{
			_lastCheck = value;
		}
	}

	public DateTime? NextCheck
	{
		get
		{
			return _nextCheck;
		}
		private set
		{
			_nextCheck = value;
		}
	}

	public UpdateCheckService(ILog log, string updateEndpoint)
	{
		_log = log;
		_worker = new BackgroundWorker();
		_worker.DoWork += Worker_DoWork;
		_updateEndpoint = updateEndpoint;
		_log.Info(string.Format(Module1.ap<string>(2515408703u), updateEndpoint));
		_worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
	}

	/// <summary>
	/// While the worker is busy, rescheduling only moves the due time the loop rereads. The silent
	/// flag is overwritten for the pending result.
	/// </summary>
	public void ScheduleNextCheck(DateTime time, bool silent)
	{
		_log.Info(string.Format(Module1.ao<string>(2150938044u), time));
		_silent = silent;
		_nextCheck = time;
		if (!_worker.IsBusy)
		{
			_worker.RunWorkerAsync();
		}
	}

	private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		_log.Info(Module1.ao<string>(1765566920u));
		// Runs after every run, including failed ones. A failure leaves e.Result null, so it
		// counts as "no update".
		_lastCheck = DateTime.Now;
		_nextCheck = null;
		if (e.Result != null)
		{
			UpdateNotification updateNotification = (UpdateNotification)e.Result;
			updateNotification.Silent = _silent;
			_log.Info(string.Format(Module1.ar<string>(1662503616u), updateNotification.ProductVersion));
			OnUpdateAvailable(updateNotification);
		}
		else if (!_silent)
		{
			OnUpdateAvailable(null);
		}
	}

	private void Worker_DoWork(object sender, DoWorkEventArgs e)
	{
		try
		{
			// A null due time skips the wait and fetches at once. Clearing _nextCheck mid-wait
			// also ends the loop.
			while (_nextCheck.HasValue)
			{
				if (DateTime.Now >= _nextCheck.GetValueOrDefault())
				{
					_log.Info(string.Format(Module1.ao<string>(3451420192u), _nextCheck));
					break;
				}
				// Because of the two-second poll, a check can start up to about two seconds after
				// its due time.
				Thread.Sleep(2000);
			}
			_log.Info(Module1.aq<string>(3571649809u));
			e.Result = FetchUpdateNotification();
		}
		catch (Exception ex)
		{
			_log.Error(Module1.ao<string>(2263289490u), ex);
		}
	}

	private UpdateNotification FetchUpdateNotification()
	{
		RestClient restClient = new RestClient(_updateEndpoint);
		_log.Info(string.Format(Module1.ar<string>(225704255u), _updateEndpoint));
		RestRequest request = new RestRequest { Method = Method.GET };
		IRestResponse<UpdateNotification> restResponse = restClient.Execute<UpdateNotification>(request);
		_log.Info(string.Format(Module1.ao<string>(2070603928u), restResponse.StatusCode));
		// Any status other than 200 OK gives null, which the completion handler treats like a
		// failed check.
		if (restResponse.StatusCode != HttpStatusCode.OK)
		{
			return null;
		}
		return restResponse.Data;
	}

	protected virtual void OnUpdateAvailable(UpdateNotification e)
	{
		// The handler is copied to a local so that an unsubscribe between the null check and the
		// call cannot clear it.
		UpdateNotificationHandler handler = UpdateNotificationEvent;
		if (handler != null)
		{
			handler(this, e);
		}
	}
}
