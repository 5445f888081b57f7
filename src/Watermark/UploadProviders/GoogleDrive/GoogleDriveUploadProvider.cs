/*
 * Connects the app to Google Drive. Users sign in through the OAuth2 authorisation-code flow, and
 * the returned code is exchanged for a refresh token, which GetAccessToken hands back as the
 * credential's token. UpdateClientCredentials turns that refresh token into a cached Drive v2
 * client and refreshes the access token once it expires. Listing and uploading both await that
 * step first and set IsBusy while they run. Deauthorise drops the cached client so that the next
 * call builds a new one from its credential.
 */
using FontAwesome.WPF;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using log4net;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Contrib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Watermark.UploadProviders.OAuth2;
using UserCredential = Google.Apis.Auth.OAuth2.UserCredential;
using File = Google.Apis.Drive.v2.Data.File;
using Watermark.Models;

namespace Watermark.UploadProviders.GoogleDrive
{
	internal sealed class GoogleDriveUploadProvider : OAuth2Provider
	{
		/// <summary>
		/// These endpoints are shared by the sign-in address, the code exchange and the credential
		/// flow.
		/// </summary>
		private const string AuthUrl = @"https://accounts.google.com/o/oauth2/auth";
		private const string TokenUrl = @"https://oauth2.googleapis.com/token";

		/// <summary>
		/// Built on first use by UpdateClientCredentials and then reused; it is null before that
		/// and after Deauthorise.
		/// </summary>
		private DriveService _client;
		/// <summary>
		/// Full Drive access, joined with "+" into the scope parameter of the sign-in address.
		/// </summary>
		private readonly string[] _scopes = { DriveService.Scope.Drive };

		public GoogleDriveUploadProvider(ILog logger, IWebProxy proxy) : base(logger, proxy)
		{
			// Root has no Id, which GetFolderContentsAsync treats as Drive's top level.
			Root = new UploadMetadata
			{
				Name = @"/",
				IsFolder = true,
				Path = @"/"
			};
		}

		public override Guid ProviderGuid => new Guid(@"60205aa7-9296-4aee-afcd-eb1537e4c0a7");

		public override string ProviderName => @"Google Drive";

		public override FontAwesomeIcon ProviderIcon => FontAwesomeIcon.Google;

		public override bool Enabled => true;

		public override bool RequiresUri => false;

		public override bool SupportsDestination => true;

		public override UploadMetadata Root { get; }

		public override string APIKey => @"YOUR_GOOGLE_API_KEY";

		public override string ApplicationSecret => @"";

		public override string GetAuthoriseUri(string state, string redirectUri)
		{
			// response_type=code makes the redirect carry a one-time code instead of a token.
			return $@"{AuthUrl}?client_id={APIKey}&scope={String.Join("+", _scopes)}&response_type=code&redirect_uri={redirectUri}";
		}

		public override string GetAccessToken(string state, string redirectUri, Uri url)
		{
			// Everything after the redirect address is parsed as parameters to look for the code.
			var redirect = url.ToString().Remove(0, redirectUri.Length);

			var qs = HttpUtility.ParseQueryString(redirect);
			if (qs.AllKeys.All(k => k != @"code"))
			{
				Logger.Info(@"Google Drive Application API Error (1)!");
				// When the redirect carries no code, the method logs and returns null instead of
				// throwing.
				return null;
			}

			// The code is exchanged at the token endpoint through the same proxy the provider
			// uses.
			var auth = new RestClient(TokenUrl)
			{
				Proxy = Proxy
			};

			var restRequest = new RestRequest(String.Empty, Method.POST);
			restRequest.AddParameter(@"client_id", APIKey);
			restRequest.AddParameter(@"redirect_uri", redirectUri);
			restRequest.AddParameter(@"client_secret", ApplicationSecret);
			restRequest.AddParameter(@"code", qs[@"code"]);
			restRequest.AddParameter(@"grant_type", @"authorization_code");
			var restResponse = auth.Execute(restRequest);

			// Any status other than 200 throws with RestSharp's error message.
			if (restResponse.StatusCode != HttpStatusCode.OK)
				throw new Exception($@"Google Drive Application API Error (2)! Response: {restResponse.ErrorMessage}");

			var resultJson = JObject.Parse(restResponse.Content);
			// The long-lived refresh token is returned, not the access token;
			// UpdateClientCredentials later exchanges it for access tokens. A response without a
			// refresh token throws.
			if (!resultJson.TryGetValue(@"refresh_token", out var tokenJson))
				throw new Exception($@"Google Drive Application API Error (3)!");

			TrackUsage();
			return tokenJson.Value<string>();
		}

		public override bool IsRedirectOK(Uri uri)
		{
			// https://developers.google.com/drive/api/v2/reference/errors
			// The code flow returns a denial in the query, not the fragment.
			return !uri.Fragment.Contains(@"error") && !uri.Query.Contains(@"error");
		}

		public override Task<bool> Deauthorise(ref UploadProviderCredential credential)
		{
			var tCred = credential;
			return Task.Run(() =>
			{
				// Dropping the client makes the next call rebuild it from the credential that call
				// receives.
				_client?.Dispose();
				_client = null;
				tCred.Clear();
				tCred.HasConnected = false;
				return true;
			});
		}

		public override Task<IEnumerable<UploadMetadata>> GetFolderContentsAsync(UploadProviderCredential credential, UploadMetadata root = null)
		{
			return Task.Run<IEnumerable<UploadMetadata>>(async () =>
			{
				try
				{
					IsBusy = true;
					await UpdateClientCredentials(credential);

					// Docs: https://developers.google.com/drive/v2/reference/files/list
					var ret = new List<UploadMetadata>();
					// An empty token requests the first page; the loop stops when Drive returns no
					// next-page token.
					var nextPageToken = String.Empty;
					while (true)
					{
						var request = _client.Files.List();
						// Every non-trashed file in the drive is fetched page by page and filtered
						// by folder below, so the work grows with the whole drive rather than with
						// the folder.
						request.Q = @"trashed=false";
						request.PageToken = nextPageToken;
						var result = request.Execute();
						foreach (var file in result.Items)
						{
							// With no root, or a root without an Id, the loop keeps items with
							// Drive's root among their parents; otherwise it keeps items with a
							// parent whose Id equals root.Id. A file with several parents can
							// therefore appear under more than one folder.
							if ((String.IsNullOrEmpty(root?.Id)
								 && file.Parents.Any(p => p.IsRoot == true))
								|| (root != null
									&& file.Parents.Any(p => p.Id == root.Id)))
								ret.Add(GetMetadataFrom(root, file));
						}

						if (String.IsNullOrEmpty(result.NextPageToken)) break;
						nextPageToken = result.NextPageToken;
					}

					return ret;
				}
				catch (Exception ex)
				{
					Logger.Error(@"Google Drive Get Folder Contents Failure!", ex);
					// Logged and rethrown so the task faults; finally still resets IsBusy.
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
			return Task.Run(async () =>
			{
				try
				{
					IsBusy = true;
					await UpdateClientCredentials(credential);

					var fi = new FileInfo(sourceFilePath);
					if (!fi.Exists) throw new FileNotFoundException(sourceFilePath);

					// Docs: for resumable uploads https://developers.google.com/drive/api/v2/resumable-upload

					using (var fs = new FileStream(sourceFilePath, FileMode.Open))
					{
						// Title and description are both set to filename, and root.Id is the only
						// parent.
						var body = new File
						{
							Title = filename,
							Description = filename,
							Parents = new List<ParentReference>
							{
								new ParentReference
								{
									Id = root.Id
								}
							}
						};

						var res = await _client.Files.Insert(body, fs, "image/*").UploadAsync();
						if (res.Exception != null) throw res.Exception;
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Google Drive Publish File Failure!", ex);
					throw;
				}
				finally
				{
					IsBusy = false;
				}
			});
		}

		/// <summary>
		/// The credential is read only when the client has to be built. Once _client exists, later
		/// calls ignore their argument until Deauthorise clears the client.
		/// </summary>
		protected override async Task UpdateClientCredentials(UploadProviderCredential credential)
		{
			// Check if the client is created and that the token hasn't expired.
			var expired = _client?.HttpClientInitializer is UserCredential uc
						  && uc.Token.Issued.AddSeconds(uc.Token.ExpiresInSeconds ?? 0) <= DateTime.Now;

			// expired is computed before this check. A token counts as expired from Issued plus
			// ExpiresInSeconds, so one issued at 10:00 with 3600 seconds is expired from 11:00. A
			// missing lifetime counts as zero, which makes the token refresh on every call.
			if (_client == null)
			{
				var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(AuthUrl, TokenUrl)
				{
					ClientSecrets = new ClientSecrets
					{
						ClientId = APIKey,
						ClientSecret = ApplicationSecret
					}
				});

				// The stored token goes in as a refresh token with an empty user id, because no
				// access token exists yet.
				var cred = new UserCredential(flow, string.Empty, new TokenResponse { RefreshToken = credential.Token });

				// Refreshing right away obtains an access token before the service makes any
				// request.
				await cred.RefreshTokenAsync(System.Threading.CancellationToken.None);
				// The credential becomes the service's HttpClientInitializer, which is where the
				// expiry check above finds it again.
				_client = new DriveService(new BaseClientService.Initializer
				{
					ApiKey = APIKey,
					HttpClientInitializer = cred,
					ApplicationName = WApp.AppName,
				});
			}
			else if (expired)
			{
				// An expired token is refreshed; a token that is still valid is kept.
				await (_client.HttpClientInitializer as UserCredential).RefreshTokenAsync(System.Threading.CancellationToken.None);
			}
		}

		/// <summary>
		/// Builds a child's path from its parent's path, adding "/" only when missing. Root "/"
		/// with "Photos" gives "/Photos", root "/Photos" with "a.jpg" gives "/Photos/a.jpg", and no
		/// root gives "/a.jpg". Items with Drive's folder MIME type are marked as folders.
		/// </summary>
		private static UploadMetadata GetMetadataFrom(UploadMetadata root, File child)
		{
			return new UploadMetadata
			{
				Id = child.Id,
				Path = (root?.Path ?? string.Empty) + (root?.Path?.EndsWith("/") == true ? string.Empty : @"/") + child.Title,
				Description = child.Description,
				IsFolder = child.MimeType == @"application/vnd.google-apps.folder",
				ModifiedDateTime = child.ModifiedDate,
				Name = child.Title
			};
		}
	}
}
