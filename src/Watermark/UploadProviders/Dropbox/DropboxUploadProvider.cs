/*
 * Connects the app to Dropbox through one DropNet client, using the OAuth2 token flow to sign in
 * and then listing folders and uploading files. GetAuthoriseUri builds the sign-in address, and
 * GetAccessToken takes the token out of the redirect URL once the returned state matches. Each
 * listing or upload first copies the credential's token onto the shared client through
 * UpdateClientCredentials. Each one also sets IsBusy while it runs on a worker task.
 */
using DropNet;
using FontAwesome.WPF;
using log4net;
using RestSharp.Contrib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Watermark.UploadProviders.OAuth2;

namespace Watermark.UploadProviders.Dropbox
{
	internal sealed class DropboxUploadProvider : OAuth2Provider
	{
		/// <summary>
		/// One client serves the provider's whole lifetime. Its login is overwritten from the
		/// credential before each listing or upload.
		/// </summary>
		private readonly DropNetClient _client;

		public DropboxUploadProvider(ILog logger, IWebProxy proxy) : base(logger, proxy)
		{
			// Root is the Dropbox top folder "/", which GetFolderContentsAsync uses when it gets
			// no folder.
			Root = new UploadMetadata
			{
				Name = @"/",
				IsFolder = true,
				Path = @"/"
			};

			_client = new DropNetClient(
				APIKey, ApplicationSecret, Proxy,
				DropNetClient.AuthenticationMethod.OAuth2);
		}

		public override Guid ProviderGuid => new Guid(@"8DE75B3C-BDE8-42BB-A08D-16A8AC68129B");

		public override string ProviderName => @"Dropbox";



		public override string APIKey => @"";

		public override string ApplicationSecret => @"";

		public override FontAwesomeIcon ProviderIcon => FontAwesomeIcon.Dropbox;

		public override bool Enabled => true;

		public override bool RequiresUri => false;

		public override bool SupportsDestination => true;

		public override UploadMetadata Root { get; }

		public override Task<bool> Deauthorise(ref UploadProviderCredential credential)
		{
			// A ref parameter cannot be used inside a lambda, so the lambda works through this
			// local copy.
			var tCred = credential;
			return Task.Run(() =>
			{
				tCred.Clear();
				tCred.HasConnected = false;
				return true;
			});
		}

		public override string GetAuthoriseUri(string state, string redirectUri)
		{
			return _client.BuildAuthorizeUrl(DropNet.Authenticators.OAuth2AuthorizationFlow.Token, redirectUri, state);
		}

		public override string GetAccessToken(string state, string redirectUri, Uri url)
		{
			var redirect = url.ToString().Remove(0, redirectUri.Length);

			var qs = HttpUtility.ParseQueryString(redirect);
			// When the redirect carries no token, the method logs and returns null instead of
			// throwing.
			if (qs.AllKeys.All(k => k != @"#access_token"))
			{
				Logger.Info(@"Dropbox Application API Error (1)!");
				return null;
			}

			// A missing or different state throws, so a token is returned only when the state
			// passed to GetAuthoriseUri comes back unchanged.
			if (qs.AllKeys.All(k => k != @"state")) throw new Exception(@"Dropbox Application API Error (2)!");
			if (qs[@"state"] != state) throw new Exception(@"Dropbox Application API Error (3)!");

			TrackUsage();
			return qs[@"#access_token"];
		}

		public override bool IsRedirectOK(Uri uri)
		{
			// Any fragment containing the text "error" marks the redirect as failed.
			return !uri.Fragment.Contains(@"error");
		}

		public override Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata root = null)
		{
			return Task.Run<IEnumerable<UploadMetadata>>(() =>
			{
				try
				{
					IsBusy = true;
					// Blocks the worker thread until the token is set on the client, because the
					// listing below needs it.
					UpdateClientCredentials(credential).Wait();

					// A null folder lists the top folder "/".
					var path = root?.Path ?? Root.Path;
					var content = _client.GetMetaData(path, null, true);
					var ret = new List<UploadMetadata>();
					// Only the entries in Contents are converted; the folder's own metadata is not
					// returned.
					foreach (var subF in content.Contents)
					{
						ret.Add(ConvertMetadata(subF));
					}
					return ret;
				}
				catch (Exception ex)
				{
					Logger.Error(@"Dropbox Get Folder Contents Failure!", ex);
					// Failures are logged and rethrown, so the returned task faults; finally still
					// clears IsBusy.
					throw;
				}
				finally
				{
					IsBusy = false;
				}
			});
		}
		public override Task<UploadMetadata> CreateFolderAsync(UploadProviderCredential credential, UploadMetadata root, string folderName)
		{
			throw new NotSupportedException();
		}

		public override Task PublishFileAsync(UploadProviderCredential credential, UploadMetadata root, string filename, string sourceFilePath, bool overwrite)
		{
			return Task.Run(() =>
			{
				try
				{
					IsBusy = true;
					UpdateClientCredentials(credential).Wait();

					var fi = new FileInfo(sourceFilePath);
					// Checked before opening, so a missing file raises FileNotFoundException
					// carrying the path.
					if (!fi.Exists) throw new FileNotFoundException(sourceFilePath);

					using (var fs = new FileStream(sourceFilePath, FileMode.Open))
					{
						// root must not be null. The file goes into root.Path under the given
						// name, and overwrite is passed through to the client.
						_client.UploadFile(root.Path, filename, fs, overwrite);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(@"Dropbox Publish File Failure!", ex);
					throw;
				}
				finally
				{
					IsBusy = false;
				}
			});
		}

		protected override Task UpdateClientCredentials(UploadProviderCredential credential)
		{
			return Task.Run(() =>
			{
				// Replaces the whole login on each call, so the client holds the token of the
				// credential from the latest call.
				_client.UserLogin = new DropNet.Models.UserLogin
				{
					Token = credential.Token
				};
			});
		}

		/// <summary>
		/// Maps DropNet metadata onto UploadMetadata, taking the modified time from the UTC value.
		/// </summary>
		private UploadMetadata ConvertMetadata(DropNet.Models.MetaData content)
		{
			return new UploadMetadata()
			{
				IsFolder = content.Is_Dir,
				Name = content.Name,
				Path = content.Path,
				ModifiedDateTime = content.UTCDateModified
			};
		}
	}
}
