using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using log4net;
using RestSharp;

internal class UpdateChecker : UpdateCheckerBase
{
	private bool _notifyUserOnUpdateFound;

	private DateTime? _lastCheck;

	private DateTime? _nextCheck;

	private readonly BackgroundWorker _worker;

	private readonly ILog _log;

	private readonly string _updateEndpoint;

	public event UpdateAvailableHandler UpdateAvailable;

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

	public UpdateChecker(ILog Log, string updateEndpoint)
	{
		_log = Log;
		_worker = new BackgroundWorker();
		_worker.DoWork += Worker_DoWork;
		_updateEndpoint = updateEndpoint;
		_log.Info(string.Format(Module1.ap<string>(2515408703u), updateEndpoint));
		_worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
	}

	public void ScheduleCheck(DateTime time, bool notifyUserOnUpdateFound)
	{
		_log.Info(string.Format(Module1.ao<string>(2150938044u), time));
		_notifyUserOnUpdateFound = notifyUserOnUpdateFound;
		_vWBdefYBQRm1maOxTYcWBAytEOg = time;
		if (!_worker.IsBusy)
		{
			_worker.RunWorkerAsync();
		}
	}

	private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		_log.Info(Module1.ao<string>(1765566920u));
		_b16F7ucwOygLfCuhcGdrbK37bD = DateTime.Now;
		_vWBdefYBQRm1maOxTYcWBAytEOg = null;
		if (e.Result != null)
		{
			Watermark.Models.UpdateNotification updateNotification = (Watermark.Models.UpdateNotification)e.Result;
			updateNotification._TpWa9Z681gCsCKoWzK05C1muCvs = _notifyUserOnUpdateFound;
			_log.Info(string.Format(Module1.ar<string>(1662503616u), updateNotification.ProductVersion));
			OnUpdateAvailable(updateNotification);
		}
	}

	private void Worker_DoWork(object sender, DoWorkEventArgs e)
	{
		try
		{
			while (_vWBdefYBQRm1maOxTYcWBAytEOg.HasValue)
			{
				if (DateTime.Now >= _vWBdefYBQRm1maOxTYcWBAytEOg.GetValueOrDefault())
				{
					_log.Info(string.Format(Module1.ao<string>(3451420192u), _vWBdefYBQRm1maOxTYcWBAytEOg));
					break;
				}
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

	private Watermark.Models.UpdateNotification FetchUpdateNotification()
	{
		RestClient restClient = new RestClient(_updateEndpoint);
		_log.Info(string.Format(Module1.ar<string>(225704255u), _updateEndpoint));
		RestRequest restRequest = new RestRequest();
		restRequest.Method = Method.GET;
		RestRequest request = restRequest;
		IRestResponse<Watermark.Models.UpdateNotification> restResponse = restClient.Execute<Watermark.Models.UpdateNotification>(request);
		_log.Info(string.Format(Module1.ao<string>(2070603928u), restResponse.StatusCode));
		if (restResponse.StatusCode != HttpStatusCode.OK)
		{
			return null;
		}
		return restResponse.Data;
	}

	protected virtual void OnUpdateAvailable(Watermark.Models.UpdateNotification e)
	{
		UpdateAvailableHandler handler = UpdateAvailable;
		if (handler != null)
		{
			handler(this, e);
		}
	}
}
