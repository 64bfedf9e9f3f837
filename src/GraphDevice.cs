/*
 * Keeps one Microsoft Graph connection alive for a Teams device. A keep-alive pass builds a shared
 * connection object holding the Graph client, token service and an optional websocket, checks the
 * token and socket, polls presence, and drops the connection on any failure so that the next pass
 * builds it again. Two nested features read the same connection under its lock. One turns
 * websocket call events into call-hub updates and opens Teams to dial. The other maps Graph
 * presence to local availability and fetches peers and profiles. Hook-state changes set presence
 * with a separately requested client-credentials token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Device.Graph.Client;
using Microsoft.Graph.Beta;
using Microsoft.Graph.Beta.TenantRelationships.FindTenantInformationByTenantIdWithTenantId;
using Microsoft.Graph.Beta.Users.Item.Photo.Value;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Graphics;
using UC.Common.Localization;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.Storage;
using UC.Common.Utils;

namespace Device.Graph
{
	[DeviceDescription("Microsoft Teams", DeviceType = DeviceType.GraphDevice)]
	public class GraphDevice : DeviceBase, IDisposable
	{
		private readonly TokenCacheProvider _tokenCacheProvider;
		private readonly IKeyValueStorageFactory _storageFactory;

		private readonly bool _dieOnAuthCancel;

		private readonly GraphPeerFeature _peerFeature;
		private readonly GraphTelephonyFeature _telephonyFeature;

		private readonly bool _connectGraph;

		/// <summary>
		/// Keys are matched case-insensitively, so "busy" and "Busy" both give Availability.Busy.
		/// </summary>
		private static readonly Dictionary<string, Availability> GraphToUcAvailabilityMap =
			new Dictionary<string, Availability>(StringComparer.OrdinalIgnoreCase)
			{
				{"Available", Availability.Available},
				{"AvailableIdle", Availability.AvailableIdle},
				{"Away", Availability.Away},
				{"BeRightBack", Availability.BeRightBack},
				{"Busy", Availability.Busy},
				{"BusyIdle", Availability.BusyIdle},
				{"DoNotDisturb", Availability.DoNotDisturb},
				{"Offline", Availability.Offline},
			};

		/// <summary>
		/// Turns a Graph presence activity into local availability; lookups elsewhere fall back to
		/// Availability.Undefined for activities not listed. Several activities collapse into one
		/// value (Inactive to Away, OffWork to Offline), so Away and Offline each appear twice in
		/// Values.
		/// </summary>
		private static readonly Dictionary<string, Availability> ActivityToUcAvailabilityMap =
			new Dictionary<string, Availability>(StringComparer.OrdinalIgnoreCase)
			{
				{"Available", Availability.Available},
				{"AvailableIdle", Availability.AvailableIdle},
				{"Away", Availability.Away},
				{"BeRightBack", Availability.BeRightBack},
				{"Busy", Availability.Busy},
				{"BusyIdle", Availability.BusyIdle},
				{"DoNotDisturb", Availability.DoNotDisturb},
				{"InACall", Availability.InCall},
				{"InAConferenceCall", Availability.InConference},
				{"Inactive", Availability.Away},
				{"InAMeeting", Availability.InMeeting},
				{"NotWorkTime", Availability.InSystem},
				{"Offline", Availability.Offline},
				{"OffWork", Availability.Offline},
				{"OutOfOffice", Availability.BusyOrOor},
				{"Presenting", Availability.Presenting},
				{"Traveling", Availability.InMotion},
				{"UrgentInterruptionsOnly", Availability.UrgentInterruptionsOnly},
			};

		/// <summary>
		/// Display text per activity. The "BusyOrOor" key has no matching Graph activity; the
		/// out-of-office handling reaches it through Availability.BusyOrOor.ToString().
		/// </summary>
		private static readonly Dictionary<string, string> ActivityToStringMap =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{"Available", "Available"},
				{"AvailableIdle", "Available"},
				{"Away", "Away"},
				{"BeRightBack", "Be right back"},
				{"Busy", "Busy"},
				{"BusyIdle", "Busy"},
				{"DoNotDisturb", "Do not disturb"},
				{"InACall", "In a call"},
				{"InAConferenceCall", "In a conference"},
				{"Inactive", "Away"},
				{"InAMeeting", "In a meeting"},
				{"NotWorkTime", "Not worktime"},
				{"Offline", "Offline"},
				{"OffWork", "Off work"},
				{"OutOfOffice", "Out of office"},
				{"BusyOrOor", "Out of office"},
				{"Presenting", "Presenting"},
				{"Traveling", "Traveling"},
				{"UrgentInterruptionsOnly", "Urgent interruptions only"},
			};

		/// <summary>
		/// The one live connection, or null when disconnected. Readers use
		/// ReaderLock/ReaderLockForResult, and it is replaced only through UpdateObject, by
		/// CreateConnectionIfNeeded and DropConnection.
		/// </summary>
		private AsyncLocked<GraphConnectionObject> Connection { get; } = new AsyncLocked<GraphConnectionObject>();


		/// <summary>
		/// fetchAvailability=false and allowCalls=false leave the matching feature null, so
		/// GetFeature returns null for it. connectGraph=false makes connection creation yield null.
		/// The token cache lives in common storage under storageKey.
		/// </summary>
		public GraphDevice(
			IKeyValueStorageFactory storageFactory,
			string storageKey = null,
			bool fetchAvailability = true,
			bool allowCalls = true,
			bool dieOnAuthCancel = true,
			bool connectGraph = true
		) : base(DeviceType.GraphDevice)
		{
			_tokenCacheProvider = new TokenCacheProvider(storageFactory.GetCommonStorage(), storageKey);
			_storageFactory = storageFactory;
			_dieOnAuthCancel = dieOnAuthCancel;
			_peerFeature = fetchAvailability ? new GraphPeerFeature(this) : null;
			_telephonyFeature = allowCalls ? new GraphTelephonyFeature(this) : null;
			_connectGraph = connectGraph;
		}

		/// <summary>
		/// Branded Graph root plus "/beta" when UseBeta is set, else "/v1.0"; it is used both for
		/// the Graph client and for the raw setPresence call.
		/// </summary>
		internal static string BaseUrl => Branding.Graph.GraphUrl.Value + (Branding.Graph.UseBeta.Value ? "/beta" : "/v1.0");

        /// <summary>
        /// Off or Held counts as in a call, which sets Busy/InACall; any other state sets
        /// Available/Available. User and tenant ids come from the current connection's auth, but
        /// the request itself uses an application token obtained by client credentials. Failures
        /// are logged, so the returned task does not fault on HTTP errors.
        /// </summary>
        public Task UpdateHookState(HookState hookState)
        {
			var inCall = hookState == HookState.Off || hookState == HookState.Held;
			return Connection.ReaderLock(async (d) =>
			{
				var userId = d.TokenService._auth.UniqueId;
				var tenantId = d.TokenService._auth.TenantId;

				using (var httpClient = new HttpClient())
				{
					var body = new[]
					{
						new KeyValuePair<string, string>("client_id", Branding.Graph.ClientId.Value),
						new KeyValuePair<string, string>("scope", Branding.Graph.Scope.Value),
						new KeyValuePair<string, string>("client_secret", Branding.Graph.ClientSecret.Value),
						new KeyValuePair<string, string>("grant_type", "client_credentials")
					};

					try
					{
						// The token endpoint is tenant-specific: login URL, then the user's tenant
						// id, then /oauth2/v2.0/token.
						var tokenResp = JObject.Parse(await httpClient.PostContentForResultAsString($"{Branding.Graph.LoginUrl.Value}/{tenantId}/oauth2/v2.0/token", new FormUrlEncodedContent(body)));

						var headers = new Dictionary<string, string>()
						{
							{ "Authorization", $"Bearer {tokenResp["access_token"]}" }
						};

						// expirationDuration is an ISO 8601 duration, so the presence set here
						// lasts one hour unless it is renewed.
						var setPresenceReq = new
						{
							sessionId = Branding.Graph.SessionId.Value,
							availability = inCall ? "Busy" : "Available",
							activity = inCall ? "InACall" : "Available",
							expirationDuration = "PT1H"
						};
			
						await httpClient.PostJsonForResultAsString(BaseUrl + $"/users/{userId}/presence/setPresence", setPresenceReq, headers);
					}
					catch(Exception e)
					{
						Logger.Exception(e);
					}
				}
			});
        }

		/// <summary>
		/// Only Audio and Availability are served, and either may be null when disabled in the
		/// constructor.
		/// </summary>
		public override IFeature GetFeature(FeatureType type)
		{
			switch (type)
			{
				case FeatureType.Audio:
					return _telephonyFeature;
				case FeatureType.Availability:
					return _peerFeature;
			}

			return null;
		}

		/// <summary>
		/// Runs every 5000 ms. It first ensures a connection exists, then checks its health, then
		/// polls presence. Any exception drops the connection and is rethrown to the base loop, so
		/// the next pass starts from a fresh connection.
		/// </summary>
		protected override async Task KeepAliveProc(KeepAliveState arg)
		{
			arg.NextIterationDelay = 5000;

			try
			{
				await CreateConnectionIfNeeded(arg.InitialState.Cast<GraphStartupInfo>());

				if (await Connection.ReaderLockForResult(async graph =>
				{
					// When no websocket was created, WsClient?.IsConnected is null rather than
					// false, so a connection without a socket passes this check.
					if (graph.WsClient?.IsConnected == false)
						return true;

					// PeekAuth's expiry is compared in UTC; a past expiry counts as unhealthy and
					// triggers the drop below.
					var expiry = (await graph.TokenService.PeekAuth()).ExpiresOn.UtcDateTime;
					return DateTime.UtcNow > expiry;

				}, useCache: true))
					throw new Exception("Graph token is expired or websocket is not connected!");

				await Connection.ReaderLock(async graph =>
					{
						// If presence could not be read at connect time, fetching the user profile
						// serves as the liveness probe. Otherwise peer monitoring does the
						// polling, and it also refreshes the device's own availability.
						if (graph.InvalidPresence)
						{
							await graph.Client.Me.GetAsync();
						}
						else
						{
							await (_peerFeature?.MonitorPeers(graph) ?? Task.CompletedTask);
						}
					}
				);
			}
			catch
			{
				await DropConnection();
				throw;
			}
		}

		/// <summary>
		/// Disposes the current connection, which closes only its websocket, clears IsReady and
		/// stores null, so the next keep-alive pass reconnects.
		/// </summary>
		private Task DropConnection()
		{
			return Connection.UpdateObject(o =>
			{
				o?.Dispose();
				IsReady = false;
				return Task.FromResult<GraphConnectionObject>(null);
			});
		}

		/// <summary>
		/// An existing connection is returned unchanged. With connectGraph false the slot stays
		/// null.
		/// </summary>
		private Task CreateConnectionIfNeeded(GraphStartupInfo startupInfo)
		{
			return Connection.UpdateObject(async old =>
			{
				if (old != null)
					return old;

				if (!_connectGraph)
					return null;

				var tokenService = new TokenService(_tokenCacheProvider);

				// Every Graph request and response is written to the data log under the device
				// type name.
				var graph = new GraphServiceClient(
				    HttpClientFactory.Default.CreateHttpClient(
				        innerHandler => new HttpClientLoggingHandler2(
				            innerHandler: innerHandler,
				            requestLogger: rq => DataLogger.Log(DeviceType.ToString(), DataDirection.TX, rq),
				            responseLogger: rp => DataLogger.Log(DeviceType.ToString(), DataDirection.RX, rp)
				        )
				    ),
					tokenService, BaseUrl);

				AuthenticationResult auth = null;
				try
				{
					// Only a canceled sign-in with _dieOnAuthCancel set stops the device. Other
					// MSAL client errors leave auth null, which skips the identity check and the
					// websocket but still marks the device ready.
					auth = await tokenService.GetAuth();
				}
				catch (MsalClientException e)
				{
					if (e.ErrorCode == "authentication_canceled" && _dieOnAuthCancel)
						throw new TerminateKeepAliveException("Stopping Teams device because user's canceled the authentication", e);
				}

				GraphWsClient wsClient = null;
				var invalidPresence = false;

				// The account check and websocket need both a loaded access token and a successful
				// auth.
				if (LoadInfo.AccessToken != null && auth != null)
				{
					string myId = null;
					try
					{
						// The presence id is preferred. If presence fails, the user profile id is
						// used instead and invalidPresence is set, which makes later passes skip
						// presence polling.
						var presence = await graph.Me.Presence.GetAsync();

						myId = presence.Id;
					}
					catch (Exception e)
					{
						Logger.Warning("Invalid presence: " + e.Message);

						var user = await graph.Me.GetAsync();

						myId = user.Id;

						invalidPresence = true;
					}

					// The signed-in Graph id must equal the configured username exactly (ordinal,
					// case-sensitive); otherwise keep-alive is terminated instead of retried.
					if (myId != LoadInfo.Username)
					{
						throw new TerminateKeepAliveException("Teams account has been changed. Terminating", null);
					}

					// Every websocket message is handed to the telephony feature, if there is one.
					wsClient = new GraphWsClient(
						"bearer " + auth.AccessToken,
						WebsocketUrl.Value, s => DataLogger.Log(DeviceType.ToString(), DataDirection.RX, s))
					{
						MessageHandler = dto =>
						{
							_telephonyFeature?.ProcessCall(dto);
						}
					};

					try
					{
						// On connect failure the socket is disposed and the error rethrown, so no
						// connection object is stored and keep-alive drops and retries.
						await wsClient.Connect();
					}
					catch (Exception e)
					{
						Logger.Exception(e);
						wsClient.Dispose();
						throw;
					}
				}

				// Ready is signaled before the object is stored, even when auth failed and there
				// is no websocket.
				ReadyState(true);

				return new GraphConnectionObject(graph, tokenService, wsClient, invalidPresence);
			});
		}

		/// <summary>
		/// The owner contact is created before validation, so it is set even when the username
		/// check throws. The returned startup info is what KeepAliveProc later reads from
		/// arg.InitialState.
		/// </summary>
		protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
		{
			OwnerContactExt = CreateContact(new ContactInfo(cfg.ExternalTel, cfg.OwnerName, null));

			if (cfg.Username.IsNullOrEmpty())
				throw new InvalidOperationException("Not a valid username!");

			return Task.FromResult<object>(
				new GraphStartupInfo
				{
					Domain = cfg.Domain,
					Password = cfg.Password,
					Login = cfg.Username,
					BaseRestUrl = cfg.Host
				});
		}

		/// <summary>
		/// The connection is always dropped; on reset the token cache is erased even if dropping
		/// throws, forcing a new sign-in next time.
		/// </summary>
		protected override async Task InnerUnload(bool reset)
		{
			try
			{
				await DropConnection();
			}
			finally
			{
				if (reset)
					await _tokenCacheProvider.Erase();
			}
		}

		/// <summary>
		/// Read from branding once, on first connect.
		/// </summary>
		private static Lazy<string> WebsocketUrl { get; } =
			new Lazy<string>(() => Branding.Current.GetString("WebsocketServerString"));

		/// <summary>
		/// Only the peer feature is disposed here; the connection is released by unload.
		/// </summary>
		public void Dispose()
		{
			_peerFeature?.Dispose();
		}

		/// <summary>
		/// Per-connection state. MyAvailability holds the last own availability reported, so a
		/// change event fires only when the value differs. Disposing closes only the websocket.
		/// </summary>
		private class GraphConnectionObject : IDisposable
		{
			public GraphServiceClient Client { get; }

			public AvailabilityPair MyAvailability { get; set; } = AvailabilityPair.None;
			public TokenService TokenService { get; }
			public GraphWsClient WsClient { get; }

			public bool InvalidPresence { get; }

			public GraphConnectionObject(GraphServiceClient client, TokenService tokenService, GraphWsClient wsClient, bool invalidPresence)
			{
				Client = client;
				TokenService = tokenService;
				WsClient = wsClient;
				InvalidPresence = invalidPresence;
			}

			public void Dispose()
			{
				WsClient?.Dispose();
			}
		}

		private class GraphTelephonyFeature : TelephonyFeature<GraphDevice>
		{
			private const int CacheMinutes = 5;

			/// <summary>
			/// Makes OnCallUpdated run one event at a time, because ProcessCall starts each one on
			/// the thread pool.
			/// </summary>
			private readonly AsyncLock _callUpdateOverlappingLock = new AsyncLock();

			/// <summary>
			/// States not listed fall back to Incoming, which OnCallUpdated ignores just like real
			/// incoming events.
			/// </summary>
			private static readonly Dictionary<string, CallState> CallStateMap = new Dictionary<string, CallState>(StringComparer.OrdinalIgnoreCase)
			{
				{"incoming", CallState.Incoming},
				{"establishing", CallState.Dialing},
				{"established", CallState.Talking},
				{"terminated", CallState.Terminated},
			};

			/// <summary>
			/// Branding flag, false when absent; when set, dial-in and meeting calls are not
			/// reported.
			/// </summary>
			private static Lazy<bool> SuppressMeeting { get; } = new Lazy<bool>(() =>
			{
				return Branding.Current.TryGetStringOrDefault("TeamsSuppressMeetingBoolean").ToSafe(false);
			});

			/// <summary>
			/// Values are a Graph user, tenant information or null, stamped with fetch time;
			/// entries older than CacheMinutes are purged at the start of every GetContact.
			/// </summary>
			private ConcurrentDictionary<string, Tuple<object, DateTime>> _userCache = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

			/// <summary>
			/// Per-user-id lock so concurrent lookups of one id wait for a single fetch and then
			/// hit the cache.
			/// </summary>
			private readonly AsyncDuplicateLock _userLock = new AsyncDuplicateLock();

			public GraphTelephonyFeature(GraphDevice device) : base(device)
			{
			}

			public override Call CreateCall(CallUpdateInfo info)
			{
				return new GraphCall(this, info);
			}

			/// <summary>
			/// Only CallUpdated events are handled; they run off the websocket thread.
			/// </summary>
			internal void ProcessCall(EventDto eventDto)
			{
				if (eventDto.EventName == "CallUpdated")
				{
					Task.Run(() => OnCallUpdated(eventDto.Call));
				}
			}

			private async Task OnCallUpdated(CallDto callDto)
			{
				var releaser = await _callUpdateOverlappingLock.LockAsync();
				try
				{
					var id = callDto.Id;
					var realState = callDto.Resource.State;

					// Calls whose source endpoint is skypeForBusinessVoipPhone are ignored
					// entirely.
					if (callDto.Resource.Source.EndpointType == "skypeForBusinessVoipPhone")
						return;

					var state = CallStateMap.GetValueOrDefault(realState, CallState.Incoming);
					if (state == CallState.Incoming)
						return;

					if (state == CallState.Terminated)
					{
						// Terminated calls are removed by host id without further parsing.
						CallHub.RemoveCallByHostId(id, true);
						return;
					}

					var gcall = (GraphCall)CallHub.GetCallById(id);

					// Bot data from an earlier event is reused through the existing GraphCall when
					// this event carries none.
					var botData = callDto.BotData ?? gcall?.BotDataDto;

					var phoneNumber = callDto.Resource.CallRoutes?.FirstOrDefault().Original?.Phone?.Id ?? "";
					var participationMethod = botData?.User.ParticipationMethod ?? "";
					var otherSideId = botData?.OtherSideUser?.Id ?? "";
					var meetingThreadId = callDto.Resource.ChatInfo?.ThreadId;

					var noBotData = botData == null;
					// A call counts as a dial when the participation method is DialIn or it has a
					// meeting chat thread.
					var isDial = (participationMethod == "DialIn" || meetingThreadId != null);

					// There is no point in recodring the service dial in calls
					if (isDial && SuppressMeeting.Value)
						return;

					var outgoing = (participationMethod == "DialOut");
					// Both Callee and DialOut set isIncoming, and with it the caller/called order
					// chosen below.
					var isIncoming = (participationMethod == "Callee" || outgoing);

					// Example: "4:123" splits into ["4","123"], giving SIP part "123" and no
					// object id. "8:x:abc" is not registered and gives object id "abc"; only a
					// three-part id yields one.
					var isRegistered = otherSideId.StartsWith("4:");

					// The routed original number, when present, stands for our side; otherwise the
					// owner contact does.
					var ownContact = !phoneNumber.IsNullOrEmpty() ? Device.CreateContact(new ContactInfo(phoneNumber, null, null)) : Device.OwnerContactExt;

					var otherSideParts = otherSideId.Split(':');

					var otherSideSipIfRegistered = isRegistered ? otherSideParts[1] : "";
					var otherSideNickname = "";
					var otherSideObjId = otherSideParts.Length == 3 ? otherSideParts[2] : "";

					IdentityDto otherSideIdentityIfUser = null;

					var participants = new List<Contact>();
					var meetingCall = false;

					if (meetingThreadId != null)
					{
						// Meeting members come from the chat thread; errors are suppressed and
						// null yields no members. dynamic reaches Email, which the declared member
						// type does not expose.
						var members = await Device.Connection.ReaderLockForResult(async d => await d.Client.Chats[meetingThreadId].Members.GetAsync(), suppressErrors: true);
						foreach (var member in (members?.Value).ToEnumerableWithNullCheck())
						{
							dynamic memberD = member;
							var p = Device.CreateContact(new ContactInfo($"sip:{memberD.Email}", member.DisplayName, member.Id));
							otherSideNickname += " / " + member.DisplayName;

							participants.Add(p);
						}
					}

					// Phone participants are taken first, and the first phone id fills the
					// other-side address if the id gave none.
					foreach (var other in callDto.Participants)
					{
						var otherPhoneData = other.Phone;
						if (otherPhoneData != null)
						{
							if (otherSideSipIfRegistered.IsNullOrEmpty())
								otherSideSipIfRegistered = otherPhoneData.Id;

							var p = Device.CreateContact(new ContactInfo(otherPhoneData.Id, null, null));
							otherSideNickname += " / " + otherPhoneData.DisplayName;

							participants.Add(p);

							continue;
						}

						var otherSideUser = other.User;
						// User participants are added only outside meetings; the one whose id
						// matches the other side's object id supplies the identity for the lookup.
						if (otherSideUser != null && meetingThreadId == null)
						{
							if (otherSideObjId == otherSideUser.Id)
								otherSideIdentityIfUser = other;

							var p = Device.CreateContact(new ContactInfo("", otherSideUser.DisplayName, otherSideUser.Id)
							{
								InternalInfo = new ContactInfo.InternalContactInfo { Email = "" }
							});
							otherSideNickname += " / " + otherSideUser.DisplayName;

							participants.Add(p);
						}
					}

					// More than two collected participants marks a meeting.
					meetingCall = participants.Count > 2;

					var otherSideContact = await GetContact(otherSideSipIfRegistered, otherSideObjId, otherSideIdentityIfUser?.User);
					// Names are joined as " / A / B"; skipping three characters drops the leading
					// separator, giving "Meeting: A / B".
					otherSideNickname = "Meeting: " + otherSideNickname.SafeSubstring(3, 999);

					// A Dialing event seen from the called side is reported as Ringing.
					if (isIncoming && state == CallState.Dialing)
					{
						state = CallState.Ringing;
					}

					// Meetings and dials are reported as Conference, always Outgoing, with the
					// joined names as the called party.
					if (meetingCall || isDial)
					{
						state = CallState.Conference;

						CallHub.UpdateCall(new CallUpdateInfo(id, state)
						{
							Participants = participants.ToArray(),
							Called = Device.CreateContact(new ContactInfo("", otherSideNickname, null)
							{
								InternalInfo = new ContactInfo.InternalContactInfo { Email = "" }
							}),
							Direction = CallDirection.Outgoing,
							Data = botData
						}, UpdateCallAction.None);
					}
					else if (noBotData)
					{
						// Without bot data only the state is updated, since direction and parties
						// cannot be derived.
						CallHub.UpdateCall(new CallUpdateInfo(id, state), UpdateCallAction.None);
					}
					else
					{
						CallHub.UpdateCall(new CallUpdateInfo(id, state)
						{
							Caller = isIncoming ? otherSideContact : ownContact,
							Called = isIncoming ? ownContact : otherSideContact,
							Data = botData
						}, UpdateCallAction.None);
					}
				}
				catch (Exception e)
				{
					Logger.Exception(e);
				}
				finally
				{
					// Released in finally so early returns and exceptions never leave later events
					// blocked.
					releaser.Dispose();
				}
			}

			/// <summary>
			/// Resolves a contact in priority order: a phone number, then an empty contact when
			/// there is no id, then a cached or fetched Graph user, then tenant information, then
			/// the event's user data, then a blank contact. Results are cached only when userDto is
			/// given.
			/// </summary>
			private async Task<Contact> GetContact(string tel, string userId, UserDto userDto)
			{
				_userCache.RemoveWhere(w => (DateTime.UtcNow - w.Value.Item2).TotalMinutes > CacheMinutes);

				if (!tel.IsNullOrEmpty())
					return Device.CreateContact(new ContactInfo(tel, null, null));

				if (userId.IsNullOrEmpty())
					return Device.CreateContact(new ContactInfo(string.Empty, null, null));

				using (await _userLock.LockAsync(userId))
				{
					object user;
					if (_userCache.TryGetValue(userId, out var val))
					{
						user = val.Item1;
					}
					else
					{
						// User lookup errors are swallowed so the tenant lookup can follow; a null
						// connection yields null.
						user = await Device.Connection.ReaderLockForResult<object>(async d =>
						{
							if (d == null)
								return null;

							try
							{
								return await d.Client.Users[userId].GetAsync();
							}
							catch
							{
								// Ignore this exception
							}

							if (userDto != null && !userDto.TenantId.IsNullOrEmpty())
								try
								{
									return await d.Client.TenantRelationships.FindTenantInformationByTenantIdWithTenantId(userDto.TenantId).GetAsync();
								}
								catch
								{
									// Ignore this exception
								}

							return null;
						}, suppressErrors: false);

						if (userDto != null)
							_userCache[userId] = new Tuple<object, DateTime>(user, DateTime.UtcNow);
					}

					// A Graph user gives an internal contact with its mail as email and IM
					// address.
					if (user is Microsoft.Graph.Beta.Models.User u)
						return Device.CreateContact(new ContactInfo("", u.DisplayName, u.Id)
						{
							InternalInfo = new ContactInfo.InternalContactInfo
							{
								Email = u.Mail,
								ImAddress = u.Mail
							}
						});

					// A tenant match gives an external contact named after the tenant.
					if (user is Microsoft.Graph.Beta.Models.TenantInformation tenant)
						return Device.CreateContact(new ContactInfo("", tenant.DisplayName, tenant.TenantId)
						{
							ExternalInfo = new ContactInfo.ExternalContactInfo()
						});

					if (userDto != null)
						return Device.CreateContact(new ContactInfo("", userDto.DisplayName, userDto.Id)
						{
							InternalInfo = new ContactInfo.InternalContactInfo()
						});

					return Device.CreateContact(new ContactInfo("", null, null));
				}
			}

			/// <summary>
			/// When the owner has an area-based number, the destination is normalized against that
			/// area and, if valid, sent as "+" plus the full number. Teams is opened through its
			/// msteams: link, and no Call object is returned.
			/// </summary>
			protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null)
			{
				var dialString = destination.DialString;

				var areaAndLocalNumber = (Device.OwnerContactExt as ExternalContact)?.Number;
				if (areaAndLocalNumber != null)
				{
					var localNumber = AreaProvider.Default.CreateNumber(destination.DialString, areaAndLocalNumber.Area);
					if (localNumber.IsValid)
						dialString = $"+{localNumber.Tel}";
				}

				// The dial string is URI-escaped, so a leading "+" becomes %2B inside the users
				// parameter.
				Process.Start(new ProcessStartInfo($"msteams:/l/call/0/0?users=4:{Uri.EscapeDataString(dialString)}") { UseShellExecute = true });

				return Task.FromResult<Call>(null);
			}
		}

		private class GraphPeerFeature : PeerFeature<GraphDevice>
		{
			/// <summary>
			/// Peer address to Graph user id, filled by InnerMonitorPeer and FetchPeerProfile;
			/// MonitorPeers skips peers with no entry.
			/// </summary>
			private readonly ConcurrentDictionary<string, string> _addrToIdMap =
				new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			public GraphPeerFeature(GraphDevice parent) : base(parent)
			{
			}

			public override Availability[] SupportedAvailabilities => ActivityToUcAvailabilityMap.Values.ToArray();

			/// <summary>
			/// Two capability sets are advertised: profile with agent monitoring, and availability
			/// with agent monitoring.
			/// </summary>
			public override PeerFeatureCap[] Caps => new[]
				{PeerFeatureCap.Profile | PeerFeatureCap.MonitorAgents, PeerFeatureCap.Availability | PeerFeatureCap.MonitorAgents};

			/// <summary>
			/// When out of office is set, an activity that is already away-like becomes BusyOrOor
			/// with "Out of office" text. For example, Away becomes "Out of office". Any other
			/// activity keeps its value and gets the text appended, so Busy becomes "Busy, Out of
			/// office".
			/// </summary>
			public override async Task<AvailabilityPair> FetchMyAvailability()
			{
				return await Device.Connection.ReaderLockForResult(async d =>
				{
					var presence = await d.Client.Me.Presence.GetAsync();

					var availability = ActivityToUcAvailabilityMap.GetValueOrDefault(presence.Activity, Availability.Undefined);
					var stringAvailability = ActivityToStringMap.GetValueOrDefault(presence.Activity);
					if (presence.OutOfOfficeSettings?.IsOutOfOffice == true)
					{
						if (availability == Availability.Away || availability == Availability.BeRightBack || availability == Availability.Offline ||
						    availability == Availability.Unavailable || availability == Availability.BusyOrOor)
						{
							// Priority ajust fix
							availability = Availability.BusyOrOor;
							stringAvailability = ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
						else
						{
							stringAvailability += ", " + ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
					}

					return new AvailabilityPair(availability, stringAvailability);
				}, useCache: true);
			}

			private async Task<Peer[]> FetchPeers(GraphConnectionObject d)
			{
				var users = await d.Client.Users.GetAsync();

				// Users without a mail address are dropped from the result.
				return users.Value.Select(CreatePeerFromUser).Where(w => !w.EmailAddress.IsNullOrEmpty()).ToArray();
			}

			/// <summary>
			/// Only the first IM address is kept, on both the contact and the peer.
			/// </summary>
			private Peer CreatePeerFromUser(Microsoft.Graph.Beta.Models.User user)
			{
				var contact = Device.CreateContact(new ContactInfo
				{
					Tel = user.MobilePhone,
					DisplayName = user.DisplayName,
					FirstName = user.GivenName,
					LastName = user.Surname,
					InternalInfo = new ContactInfo.InternalContactInfo
					{
						Department = user.Department,
						Email = user.Mail,
						Location = user.OfficeLocation,
						ImAddress = user.ImAddresses.ToEnumerableWithNullCheck().FirstOrDefault()
					}
				});

				return new Peer(this, user.Id, contact,
					user.ImAddresses.ToEnumerableWithNullCheck().FirstOrDefault(), user.Mail, false, null);
			}

			public override async Task<Peer[]> FetchPeers()
			{
				return await Device.Connection.ReaderLockForResult(FetchPeers, useCache: true);
			}

			/// <summary>
			/// Skipped when presence is unreadable for this connection. Own presence is compared
			/// with the stored value so the change event fires only on a real change. Each
			/// monitored peer is then polled concurrently, each wrapped in WaitSilent.
			/// </summary>
			internal async Task MonitorPeers(GraphConnectionObject d)
			{
				if (d.InvalidPresence)
					return;

				var graph = d.Client;

				var presence = await graph.Me.Presence.GetAsync();

				if (presence != null)
				{
					var availability = ActivityToUcAvailabilityMap.GetValueOrDefault(presence.Activity, Availability.Undefined);
					var stringAvailability = ActivityToStringMap.GetValueOrDefault(presence.Activity);
					if (presence.OutOfOfficeSettings?.IsOutOfOffice == true)
					{
						if (availability == Availability.Away || availability == Availability.BeRightBack || availability == Availability.Offline ||
						    availability == Availability.Unavailable || availability == Availability.BusyOrOor)
						{
							// Priority ajust fix
							availability = Availability.BusyOrOor;
							stringAvailability = ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
						else
						{
							stringAvailability += ", " + ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
					}

					var newAvailability = new AvailabilityPair(availability, stringAvailability);

					if (!newAvailability.Equals(d.MyAvailability))
					{
						d.MyAvailability = newAvailability;
						OnMyAvailabilityChanged(newAvailability);
					}
				}

				await Task.WhenAll(GetMonitoredPeers(true).Select(s => TaskUtils.WaitSilent(async () =>
				{
					if (!TryGetAddress(s.ToPeer(this), out var strAddress))
						return;
					if (!_addrToIdMap.TryGetValue(strAddress, out var userId))
						return;

					Microsoft.Graph.Beta.Models.Presence pres = null;

					try
					{
						// A failed peer presence fetch is logged and that peer keeps its previous
						// info.
						pres = await graph.Users[userId].Presence.GetAsync();
					}
					catch (Exception e)
					{
						Logger.Exception(e);
						return;
					}

					var availability = ActivityToUcAvailabilityMap.GetValueOrDefault(pres.Activity, Availability.Undefined);
					var stringAvailability = ActivityToStringMap.GetValueOrDefault(pres.Activity);
					if (pres.OutOfOfficeSettings?.IsOutOfOffice == true)
					{
						if (availability == Availability.Away || availability == Availability.BeRightBack || availability == Availability.Offline ||
						    availability == Availability.Unavailable || availability == Availability.BusyOrOor)
						{
							// Priority ajust fix
							availability = Availability.BusyOrOor;
							stringAvailability = ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
						else
						{
							stringAvailability += ", " + ActivityToStringMap.GetValueOrDefault(Availability.BusyOrOor.ToString());
						}
					}

					// Activities missing from the text map show their raw Graph name.
					if (stringAvailability.IsNullOrEmpty())
						stringAvailability = pres.Activity;

					// IsOnline is true for everything except Offline, including Undefined.
					var info = new Dictionary<string, object>
					{
						{"Availability", new AvailabilityPair(availability, stringAvailability)},
						{"IsOnline", availability != Availability.Offline},
					};

					s.Info.UpdateFrom(info);
				})));
			}


			/// <summary>
			/// Branding flag, false when absent: selects IM address over email when finding a peer
			/// in Graph.
			/// </summary>
			private static Lazy<bool> UseImAddress { get; } = new Lazy<bool>(() =>
			{
				return Branding.Current.TryGetStringOrDefault("TeamsUseImAddressBoolean").ToSafe(false);
			});

			private static bool TryGetAddress(Peer peer, out string addr)
			{
				if (UseImAddress.Value)
				{
					if (!peer.TryGetImAddress(out addr))
						return false;
				}
				else
				{
					if (!peer.TryGetEmailAddress(out addr))
						return false;
				}

				return true;
			}

			/// <summary>
			/// No connection gives Detached and no usable address gives Invalid. A successful user
			/// lookup records the id used by MonitorPeers; Graph service errors give result code 1.
			/// </summary>
			protected override async Task<MonitorResult> InnerMonitorPeer(Peer peer)
			{
				return await Device.Connection.ReaderLockForResult(async d =>
				{
					if (d == null)
						return MonitorResult.Detached;

					if (!TryGetAddress(peer, out var addr))
						return MonitorResult.Invalid;

					try
					{
						var u = await d.Client.Users[addr].GetAsync();
						_addrToIdMap[addr] = u.Id;

						return MonitorResult.Valid;
					}
					catch (Microsoft.Graph.ServiceException)
					{
						return new MonitorResult(1, "TODO");
					}
				}, useCache: false);
			}

			/// <summary>
			/// Nothing is released, and the address-to-id entry remains.
			/// </summary>
			protected override Task InnerUnmonitorPeer(Peer peer)
			{
				return Task.CompletedTask;
			}

			/// <summary>
			/// A photo failure is ignored and leaves Photo null; a missing profile gives null.
			/// </summary>
			public override async Task<PeerProfile> FetchMyProfile()
			{
				return await Device.Connection.ReaderLockForResult(async d =>
				{
					var me = await d.Client.Me.GetAsync();

					if (me == null)
						return null;

					var photo = default(byte[]);
					try
					{
						using (var memIs = await d.Client.Me.Photo.Content.GetAsync())
						{
							photo = await memIs.ReadFullyAsync();
						}
					}
					catch
					{
						// Ignore errors
					}

					return new PeerProfile
					{
						Fullname = me.DisplayName,
						Description = me.JobTitle,
						Photo = photo.IfNull(
							whenNull: () => (RawImage)null,
							whenNotNull: (bytes) => new RawImage(photo))
					};
				});
			}

			/// <summary>
			/// Also records the address-to-id mapping, so a profile fetch enables presence polling
			/// for that peer.
			/// </summary>
			public override async Task<PeerProfile> FetchPeerProfile(Peer peer)
			{
				return await Device.Connection.ReaderLockForResult(async d =>
				{
					if (!TryGetAddress(peer, out var addr))
						return null;

					var user = await d.Client.Users[addr].GetAsync();

					_addrToIdMap[addr] = user.Id;

					var photo = default(byte[]);
					try
					{
						using (var memIs = await d.Client.Users[user.Id].Photo.Content.GetAsync())
						{
							photo = await memIs.ReadFullyAsync();
						}
					}
					catch
					{
						// Ignore errors
					}

					return new PeerProfile
					{
						Fullname = user.DisplayName,
						Description = user.JobTitle,
						Photo = photo.IfNull(
							whenNull: () => (RawImage)null,
							whenNotNull: (bytes) => new RawImage(photo))
					};
				});
			}
		}

		/// <summary>
		/// Built in InnerLoad from the device config, so the BaseRestUrl default is replaced there
		/// by the host value.
		/// </summary>
		private class GraphStartupInfo
		{
			public string Password { get; set; }
			public string Login { get; set; }
			public string Domain { get; set; }
			public string BaseRestUrl { get; set; } = "ws://media-relay.example:18765";
		}
	}
}
