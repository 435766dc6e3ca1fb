/*
 * Wraps a Feenics Keep Client for one instance. Login creates the client and loads the current
 * instance. Many other methods first check that both exist, and return null, an empty list or
 * false when they don't. Users, people, controllers and the per-app event types are fetched on
 * first use and cached in fields until a refresh argument reloads them, and key lookups search
 * these caches. Readers, peripherals and event history are fetched from the server on each call,
 * with history and people read in pages of 1000. SubscribeEvents connects a Subscriber whose
 * handler queues matching live events, GetQueuedEvents drains that queue, and Dispose disconnects
 * the subscriber.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Feenics.Keep.WebApi.Model;
using Feenics.Keep.WebApi.Wrapper;
using Feenics.Keep.WebApi.Wrapper.Helpers;
using Feenics.Keep.WebApi.EventSubscriberWrapper;

namespace VxEvents
{
    /// <summary>
    /// Blocking calls use .Result, so a faulted task surfaces as an AggregateException. Most
    /// methods catch it, trace its message and return a default value instead of rethrowing.
    /// </summary>
    class FeenicsWrapper : IDisposable
    {
        #region fields

        /// <summary>
        /// Null until Login runs, and replaced with a new Client on each Login call.
        /// </summary>
        private Client _client;
        /// <summary>
        /// Cache for GetUsers: null means not loaded or the last fetch failed.
        /// </summary>
        private List<UserInfo> _users;
        /// <summary>
        /// Cache for GetPeople, built from all pages of the people listing.
        /// </summary>
        private List<PersonInfo> _people;
        /// <summary>
        /// Cache for GetControllers, also read directly by GetController and GetControllerByName.
        /// </summary>
        private List<ControllerInfo> _controllers;
        /// <summary>
        /// Set only after the server accepts a login. Together with _client it gates every guarded
        /// server call in this class.
        /// </summary>
        private InstanceInfo _instanceInfo;
        /// <summary>
        /// Maps each app to its event types. Filled by GetEventInfo and searched by the event-key
        /// lookups.
        /// </summary>
        private Dictionary<AppInfo, List<EventTypeInfo>> _appEventList;

        /// <summary>
        /// Non-null from SubscribeEvents until a failed subscribe or Dispose, and IsSubscribed
        /// reports exactly this.
        /// </summary>
        private Subscriber _subscriber;
        /// <summary>
        /// Filled by Sub_ReceiveEventData and emptied by GetQueuedEvents. ConcurrentQueue lets the
        /// two run on different threads without a lock.
        /// </summary>
        private ConcurrentQueue<EventMessageData> _eventMessageQueue = new ConcurrentQueue<EventMessageData>();
        /// <summary>
        /// Event type keys the receive handler accepts. SubscribeEvents assigns the caller's list
        /// itself, so later changes to that list change the filter.
        /// </summary>
        private List<string> _subscriptionEventKeys = new List<string>();
        private bool _loggedIn;
        /// <summary>
        /// Thresholds used in this class: above 0 traces the connect result, above 1 subscribe
        /// exceptions, above 2 queued events, above 3 discarded events.
        /// </summary>
        private int _debugLevel = 0;

        public bool LoggedIn { get { return _loggedIn; } }

        #endregion

        #region constructor

        /// <summary>
        /// Only stores the host URL and instance name. No server contact happens until Login or one
        /// of the sys-info calls.
        /// </summary>
        public FeenicsWrapper(string hostUrl, string instanceName)
        {
            _feenicsHostUrl = hostUrl;
            _instanceName = instanceName;
        }

        /// <summary>
        /// Runs only when Dispose was never called. Dispose(false) just sets the disposed flag and
        /// leaves the subscriber alone.
        /// </summary>
        ~FeenicsWrapper()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
        #endregion

        public void SetDebugLevel(int debugLevel)
        {
            _debugLevel = debugLevel;
        }
        #region public methods

        /// <summary>
        /// Uses a fresh Client with no credentials, so it can run before Login. .Result blocks
        /// until the server replies.
        /// </summary>
        public string GetSysInfo()
        {
            var sysInfo = new Client(_feenicsHostUrl, null, null).GetSysInfo().Result;
            return String.Format("ServerId: {0}\r\nVersion: {1}\r\nServer Time: {2}"
                , sysInfo.ServerId, sysInfo.Version, sysInfo.ServerTime);
        }
        /// <summary>
        /// Falls back to the local UTC clock when the server returns no info. An exception from the
        /// call is not caught here.
        /// </summary>
        public DateTime GetServerTime()
        {
            var sysInfo = new Client(_feenicsHostUrl, null, null).GetSysInfo().Result;
            if (sysInfo != null)
                return sysInfo.ServerTime;
            else
                return DateTime.UtcNow;
        }
        /// <summary>
        /// Same text as GetSysInfo, but awaited instead of blocking the calling thread.
        /// </summary>
        public async Task<string> GetSysInfoAsync()
        {
            var sysInfo = await new Client(_feenicsHostUrl, null, null).GetSysInfo();

            return String.Format("ServerId: {0}\r\nVersion: {1}\r\nServer Time: {2}"
                , sysInfo.ServerId, sysInfo.Version, sysInfo.ServerTime);
        }

        /// <summary>
        /// Returns true only when the server accepts the credentials and the current-instance
        /// lookup does not throw. The two-factor and new-password replies are traced and give
        /// false.
        /// </summary>
        public bool Login(string userName, string passWord)
        {
            bool success = false;

            // Kept in fields for later use by this object.
            this._userName = userName;
            this._passWord = passWord;
            try
            {
                // The new client replaces any earlier one before the credentials are checked.
                _client = new Client(_feenicsHostUrl, null, null);

                // Item1 is the success flag, and Item2 is a reason string that is compared with
                // the server's codes below.
                var loginResult = _client.LoginAsync(_instanceName, _userName, _passWord, null, null, false).Result;
                if (loginResult.Item1)
                {
                    success = true;
                    _loggedIn = true;
                }
                else if (loginResult.Item2 == "one_time_password_required")
                {
                    Trace.WriteLine("AccessXpert Login Failed: Two Factor Auth is enabled");
                }
                else if (loginResult.Item2 == "new_password_required")
                {

                    Trace.WriteLine("AccessXpert Login Failed: New Password Required.");
                }

                if (success)
                {
                    // Loads the instance the login belongs to. Later calls pass it to scope their
                    // requests.
                    _instanceInfo = _client.GetCurrentInstanceAsync().Result;
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in AccessXpert Login " + ex.Message);
                // Any exception, including one from the instance lookup, reports failure and
                // clears the logged-in flag.
                success = false;
                _loggedIn = false;
            }

            return success;
        }

        /// <summary>
        /// Returns the cached list unless refresh is true or nothing is cached. The cache is
        /// cleared before fetching, so a failed or null fetch returns null and the next call
        /// fetches again.
        /// </summary>
        public List<UserInfo> GetUsers(bool refresh = false)
        {
            if (_users != null && !refresh)
                return _users;

            _users = null;
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var result = _client.GetUsersAsync(_instanceInfo).Result;
                    if (result != null)
                    {
                        _users = result.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetUsers " + ex.Message);
            }
            return _users;
        }

        /// <summary>
        /// Never returns null. An empty list comes back when not logged in, when the person can't
        /// be resolved, or when the call throws.
        /// </summary>
        public List<CardAssignmentInfo> GetCardAssignments(UserInfo user)
        {
            List<CardAssignmentInfo> cards = new List<CardAssignmentInfo>();
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    // Resolved through the user's Person link and the people cache (see
                    // GetPersonFromUser).
                    var person = GetPersonFromUser(user);
                    var resultCards = _client.GetCardAssignmentsForPersonAsync(person).Result;
                    if (resultCards != null)
                    {
                        cards = resultCards.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetCardAssignments " + ex.Message);
            }
            return cards;
        }
        /// <summary>
        /// Follows the user's single Person link to the cached person with that key. Zero or
        /// several links, zero or several matching people, or a null people cache make Single
        /// throw, and the method returns null.
        /// </summary>
        public PersonInfo GetPersonFromUser(UserInfo user)
        {
            PersonInfo person = null;
            try
            {
                var link = user.ObjectLinks.Single(x => x.Relation == "Person");
                person = GetPeople().Single(x => x.Key == link.LinkedObjectKey);
            }
            catch
            {
            }
            return person;
        }

        /// <summary>
        /// May trigger a full user fetch through GetUsers. If that returns null, Find throws and is
        /// caught, so the result is null.
        /// </summary>
        public UserInfo GetUser(string key, bool refresh = false)
        {
            UserInfo result = null;

            var users = GetUsers(refresh);
            try
            {
                // Find returns the first user with this key, or null when none matches.
                result = users.Find(x => x.Key == key);
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetUser " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Looks the person up in the people cache, then asks the server for its image in the "ID
        /// Photo" category. Returns null when not logged in, when the key is unknown, or on error.
        /// </summary>
        public ImageInfo GetPersonImage(string key)
        {
            ImageInfo result = null;
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var p = GetPerson(key);
                    if (p != null)
                        result = _client.GetImageByCategoryAsync(p, "ID Photo").Result;
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetPersonImage " + ex.Message + ex.InnerException);
            }
            return result;
        }
        /// <summary>
        /// Same as GetPersonImage, but the key is looked up in the users cache.
        /// </summary>
        public ImageInfo GetUserImage(string key)
        {
            ImageInfo result = null;
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var p = GetUser(key);
                    if (p != null)
                        result = _client.GetImageByCategoryAsync(p, "ID Photo").Result;
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetUserImage " + ex.Message + ex.InnerException);
            }
            return result;
        }
        /// <summary>
        /// Skips the cache lookup and asks for the image of the given user object directly. A null
        /// user gives null.
        /// </summary>
        public ImageInfo GetUserImage(UserInfo userInfo)
        {
            ImageInfo result = null;
            try
            {
                if (_client != null && _instanceInfo != null && userInfo != null)
                {
                    result = _client.GetImageByCategoryAsync(userInfo, "ID Photo").Result;
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetUserImage " + ex.Message + ex.InnerException);
            }
            return result;
        }

        /// <summary>
        /// Pages through all people 1000 at a time. With 2500 people, pages 0, 1 and 2 return 1000,
        /// 1000 and 500, and the short third page ends the loop after three calls. With exactly
        /// 2000, a third call returns an empty page and ends it.
        /// </summary>
        public List<PersonInfo> GetPeople(bool refresh = false)
        {
            if (_people != null && !refresh )
                return _people;

            _people = null;
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    // Page numbers start at 0 and rise by one per request.
                    int page = 0;
                    int pageSize = 1000;
                    bool done = false;
                    while (!done)
                    {
                        var result = _client.GetPeopleAsync(_instanceInfo, page, pageSize).Result;
                        // An empty or null page means nothing is left to read.
                        if (result == null || result.Count() <= 0)
                        {
                            done = true;
                        }
                        else
                        {
                            // The first non-empty page creates the list, and later pages are
                            // appended to it.
                            if (_people == null)
                                _people = result.ToList();
                            else
                                _people.AddRange(result);
                            // A page shorter than pageSize must be the last one, which saves an
                            // extra request.
                            if (result.Count() < pageSize)
                            {
                                done = true;
                            }
                        }
                        ++page;
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetPeople " + ex.Message);
                // Pages already gathered are dropped, so a failed fetch caches nothing and the
                // next call starts over.
                _people = null;
            }
            return _people;
        }

        /// <summary>
        /// Searches the people cache, loading all pages first when it is empty or refresh is true.
        /// Returns null when the key is unknown or the people list is null.
        /// </summary>
        public PersonInfo GetPerson(string key, bool refresh = false)
        {
            PersonInfo result = null;

            var people = GetPeople(refresh);
            try
            {
                result = people.Find(x => x.Key == key);
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetPerson " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// The cache is cleared before fetching, so a null or empty server result or a failed fetch
        /// leaves null. On an instance with no controllers each GetController call fetches again.
        /// </summary>
        public List<ControllerInfo> GetControllers(bool refresh = false)
        {
            if (_controllers != null && !refresh)
                return _controllers;

            _controllers = null;
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var result = _client.GetControllersAsync(_instanceInfo).Result;
                    if (result != null && result.Count() > 0)
                    {
                        _controllers = result.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetControllers " + ex.Message);
            }
            return _controllers;
        }

        /// <summary>
        /// Loads controllers only when the cache is null. The null-conditional Find returns null
        /// instead of throwing when loading left the cache null.
        /// </summary>
        public ControllerInfo GetController(string key)
        {
            ControllerInfo result = null;

            if (_controllers == null)
                GetControllers();

            try
            {
                result = _controllers?.Find(x => x.Key == key);
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetController " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Matches CommonName exactly and returns the first controller with that name.
        /// </summary>
        public ControllerInfo GetControllerByName(string commonName)
        {
            ControllerInfo result = null;

            //If not in cache, re-load cache
            if (_controllers == null)
                GetControllers();

            try
            {
                result = _controllers.Find(x => x.CommonName == commonName);
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetController " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Not cached: each call resolves the controller from the cache and asks the server for its
        /// peripherals. Returns null for an unknown controller key, when not logged in, or on
        /// error.
        /// </summary>
        public List<PeripheralInfo> GetPeripherals(string controllerKey)
        {
            List<PeripheralInfo> peripherals = null;

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var controller = GetController(controllerKey);
                    if (controller != null)
                        peripherals = _client.GetPeripheralsForControllerAsync(controller).Result.ToList();
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetPeripherals " + ex.Message);
            }
            return peripherals;
        }

        /// <summary>
        /// Counts distinct relations among Rex, Contact and Strike. Intersect drops duplicates, so
        /// all three must be present. For example, links Rex, Strike, Strike and Controller give 2,
        /// so the result is false.
        /// </summary>
        public bool IsDoor(MercuryReaderInfo reader)
        {
            // a reader is a door if it has Rex input, Contact Sense input and Strike output
            bool isDoor = false;
            try
            {
                // Any exception, such as a null reader or link list, leaves the result false.
                isDoor = reader.ObjectLinks.Select(ol => ol.Relation).Intersect(new string[] { "Rex", "Contact", "Strike" }).Count() == 3;
            }
            catch
            {
            }
            return isDoor;
        }

        /// <summary>
        /// Gets all readers of the instance.
        /// </summary>
        /// <returns></returns>
        public List<MercuryReaderInfo> GetReaders()
        {
            List<MercuryReaderInfo> readers = null;

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    // Not cached: each call fetches all readers of the instance from the server.
                    readers = _client.GetMercuryReadersAsync(_instanceInfo).Result.ToList();
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetReaders " + ex.Message);
            }
            return readers;
        }
        /// <summary>
        /// Gets a reader by its key.
        /// </summary>
        /// <returns></returns>
        /// <param name="readerKey">Reader key.</param>
        public MercuryReaderInfo GetReader(string readerKey)
        {
            MercuryReaderInfo reader = null;
            // Fetches the whole reader list on every call.
            var readers = GetReaders();
            if (readers != null && readers.Count() > 0)
            {
                try
                {
                    // Single throws when no reader or more than one reader has the key, and the
                    // catch leaves null.
                    reader = readers.Single(x => x.Key == readerKey);
                }
                catch
                {
                    // no reader 
                }
            }
            return reader;
        }
        /// <summary>
        /// Searches the peripherals of all controllers for the given key.
        /// </summary>
        /// <returns></returns>
        public PeripheralInfo GetPeripheral(string peripheralKey)
        {
            PeripheralInfo peripheral = null;
            // Uses the cached controllers, loading them if needed.
            var controllers = GetControllers();
            if (controllers == null)
                return peripheral;
            // Walks the controllers in cache order, making one server call per controller through
            // GetPeripherals, and stops at the first controller holding exactly one peripheral
            // with the key. A null peripheral list or a miss makes Single throw, and the loop
            // moves on.
            foreach (var controller in controllers)
            {
                try
                {
                    peripheral = GetPeripherals(controller.Key).Single(x => x.Key == peripheralKey);
                }
                catch
                {
                    // no reader found in this controller check other controllers
                }
                if (peripheral != null)
                    break;
            }
            return peripheral;
        }
        /// <summary>
        /// Returns every app of the instance, or null when not logged in, when the server returns
        /// null, or on error.
        /// </summary>
        private List<AppInfo> GetAppInfo()
        {
            List<AppInfo> apps = null;

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var result = _client.GetAppsAsync(_instanceInfo).Result;
                    if (result != null)
                    {
                        apps = result.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetAppInfo " + ex.Message);
            }
            return apps;
        }

        /// <summary>
        /// Get list of events 
        /// </summary>
        /// <returns></returns>
        public Dictionary<AppInfo, List<EventTypeInfo>> GetEventInfo(bool refresh = false)
        {
            // Rebuilds the map on first use or on refresh, with one server call for the apps and
            // then one per app for its event types.
            if (_appEventList == null || refresh)
            {
                // The new dictionary is stored before filling, so apps handled before an exception
                // stay in the map. A null app list throws into the catch and leaves the map empty.
                _appEventList = new Dictionary<AppInfo, List<EventTypeInfo>>();

                var apps = GetAppInfo();

                try
                {

                    // Each app appears once as a key. A null result for an app skips that app.
                    foreach (var app in apps)
                    {
                        if (_client != null && _instanceInfo != null)
                        {
                            var result = _client.GetEventTypesAsync(app).Result;
                            if (result != null)
                            {
                                var eventList = result.ToList();
                                if (eventList != null)
                                    _appEventList.Add(app, eventList);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log exception
                    Trace.WriteLine("Exception in GetAppInfo " + ex.Message);
                }
            }
            return _appEventList;
        }
        /// <summary>
        /// Linear search across all apps' event types in the cached map. The first key match wins,
        /// and null is returned when nothing matches.
        /// </summary>
        public EventTypeInfo GetEventInfo(string eventKey)
        {
            EventTypeInfo result = null;
            try
            {
                foreach (var eventTypes in GetEventInfo().Values)
                {
                    foreach (var eventType in eventTypes)
                    {
                        if (eventType.Key == eventKey)
                        {
                            result = eventType;
                            break;
                        }
                    }
                    if (result != null) break;
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Takes the first app with this common name, then its first event type with the given
        /// name. Any missing step throws inside First, and the method returns the empty string.
        /// </summary>
        public string GetEventKey(string appName, string eventType)
        {
            string key = String.Empty;
            try
            {
                key = GetEventInfo().First(x => x.Key.CommonName == appName).Value.First(x => x.CommonName == eventType).Key;
            }
            catch
            {
            }
            return key;
        }

        /// <summary>
        /// Contains is an ordinal, case-sensitive substring test: the filter "Door" matches "Door
        /// Forced" but not "door held". An exception, such as a null CommonName, ends the scan and
        /// returns the keys gathered so far.
        /// </summary>
        public List<string> GetEventKeysContaining(string filter)
        {
            List<string> result = new List<string>();
            try
            {
                foreach (var eventTypes in GetEventInfo().Values)
                    foreach (var eventType in eventTypes)
                    {
                        if (eventType.CommonName.Contains(filter))
                        {
                            result.Add(eventType.Key);
                        }
                    }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Single requires exactly one app with this name. If none or several match, the result is
        /// an empty list, unlike GetEventKey, which takes the first.
        /// </summary>
        public List<string> GetAllAppEventKeys(string appName)
        {
            List<string> result = new List<string>();
            try
            {
                var appEntry = GetEventInfo().Single(x => x.Key.CommonName == appName);
                foreach (var e in appEntry.Value)
                {
                    result.Add(e.Key);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Resolves the names the same way GetEventKey does. A missing app or event type throws
        /// inside First, so this returns null rather than an empty list.
        /// </summary>
        public List<EventMessageData> GetEvents(string appName, string eventType
            , DateTime? startingOn = null, DateTime? endingOn = null)
        {
            List<EventMessageData> result = new List<EventMessageData>();

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    var ei = GetEventInfo().First(x => x.Key.CommonName == appName).Value.First(x => x.CommonName == eventType);
                    result = GetEvents(ei, startingOn, endingOn);
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetEvents " + ex.Message);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Finds the app by API key, then its event type by namespace and nickname. There is no
        /// login check or try block here, so failures from .Result reach the caller.
        /// </summary>
        public EventTypeInfo GetDoorStatusEventInfo()
        {
            var mercuryApp = _client.GetAppByApiKeyAsync(_instanceInfo, "MercuryService").Result;
            return _client.GetEventTypeForAppByMonikerAsync(mercuryApp, new MonikerItem() { Namespace = "MercuryServiceEvents", Nickname = "mercury:hardwareStatus" }).Result;

        }
        /// <summary>
        /// Wraps the single event type key in an array for the key-based overload.
        /// </summary>
        public List<EventMessageData> GetEvents(EventTypeInfo eventInfo
            , DateTime? startingOn = null, DateTime? endingOn = null)
        {
            var keys = new string[] { eventInfo.Key };
            List<EventMessageData> result = new List<EventMessageData>();
            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    result = GetEvents(keys, startingOn, endingOn);
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetEvents " + ex.Message);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Reads matching events page by page, 1000 per request, with the same stop rules as
        /// GetPeople. Returns an empty list when not logged in, null on any error, and otherwise
        /// all pages joined in the order received.
        /// </summary>
        public List<EventMessageData> GetEvents(string[] forKeys
            , DateTime? startingOn = null, DateTime? endingOn = null)
        {
            List<EventMessageData> result = new List<EventMessageData>();

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    bool done = false;
                    int page = 0;
                    int pageSize = 1000;
                    while (!done)
                    {
                        // startingOn and endingOn pass straight through, and null leaves that
                        // bound open.
                        var resultEvents = _client.GetEventsAsync(_instanceInfo, page, pageSize, rootSite: false, acknowledged: false
                            , newestFirst: false, includeProperties: false
                            , startingOn: startingOn, endingOn: endingOn
                            , sinceDuration: null, ongoingDuration: null
                            , priorityValue: 0
                            , forKeys: forKeys).Result;

                        if (resultEvents == null || resultEvents.Count() <= 0)
                        {
                            done = true;
                        }
                        else
                        {
                            if (result == null)
                                result = resultEvents.ToList();
                            else
                                result.AddRange(resultEvents);
                            if (resultEvents.Count() < pageSize)
                            {
                                done = true;
                            }
                        }
                        ++page;
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLine("Exception in GetEvents " + ex.Message);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Gets the person from the event message object links.
        /// </summary>
        /// <returns>The person from event.</returns>
        /// <param name="eventMessage">Event message.</param>
        public PersonInfo GetPersonFromEvent(EventMessageData eventMessage)
        {
            PersonInfo person = null;
            try
            {
                // Exactly one Person link is required. Zero or several make Single throw, and null
                // is returned. The person itself comes from the people cache.
                var link = eventMessage.ObjectLinks.Single(x => x.Relation == "Person");
                person = GetPerson(link.LinkedObjectKey);
            }
            catch
            {
            }
            return person;
        }

        /// <summary>
        /// Gets the controller from event message object links.
        /// </summary>
        /// <returns>The controller from event.</returns>
        /// <param name="eventMessage">Event message.</param>
        public ControllerInfo GetControllerFromEvent(EventMessageData eventMessage)
        {
            ControllerInfo controller = null;
            try
            {
                // Exactly one Controller link is required, and the controller is then found in the
                // controllers cache.
                var link = eventMessage.ObjectLinks.Single(x => x.Relation == "Controller");
                controller = GetController(link.LinkedObjectKey);
            }
            catch
            {
            }
            return controller;
        }
        /// <summary>
        /// Gets the reader from event message object links.
        /// </summary>
        /// <returns>The reader from event.</returns>
        /// <param name="eventMessage">Event message.</param>
        public PeripheralInfo GetReaderFromEvent(EventMessageData eventMessage)
        {
            PeripheralInfo reader = null;
            try
            {
                // The reader is searched only among the peripherals of the event's controller. The
                // Controller and Reader links must each appear exactly once, and exactly one
                // peripheral must have the reader key, or null is returned.
                var link = eventMessage.ObjectLinks.Single(x => x.Relation == "Controller");
                var controller = GetController(link.LinkedObjectKey);
                if (controller != null)
                {
                    var peripherals = GetPeripherals(controller.Key);
                    var peripheralLink = eventMessage.ObjectLinks.Single(x => x.Relation == "Reader");

                    reader = peripherals.Single(x => x.Key == peripheralLink.LinkedObjectKey);
                }
            }
            catch
            {
            }
            return reader;
        }

        /// <summary>
        /// Send a Pulse command
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void PulseReader(MercuryReaderInfo reader)
        {
            // Returns at once: Task.Run sends the command in the background, and failures are only
            // traced, so the caller can't tell whether it was sent. The reader must carry exactly
            // one Controller link, which is sent along with the reader's own link.
            Task.Run(async () =>
            {
                try
                {
                    if (_client != null && _instanceInfo != null)
                    {
                        await _client.PublishEventAsync(_instanceInfo, "MercuryCommands", new MonikerItem() { Namespace = "MercuryServiceCommands", Nickname = "mercury:command-pulse" }, DateTime.UtcNow, new { }, reader.AsObjectLink("Reader"), reader.ObjectLinks.Single(x => x.Relation == "Controller"));
                    }
                }
                catch (Exception ex)
                {
                    // Log exception
                    Trace.WriteLine("Exception in PulseReader " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Send a Unlock Reader command
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void UnlockReader(MercuryReaderInfo reader)
        {
            // Same shape as PulseReader, with the unlock command moniker.
            Task.Run(async () =>
            {
                try
                {
                    if (_client != null && _instanceInfo != null)
                    {
                        await _client.PublishEventAsync(_instanceInfo, "MercuryCommands", new MonikerItem() { Namespace = "MercuryServiceCommands", Nickname = "mercury:command-unlock" }, DateTime.UtcNow, new { }, reader.AsObjectLink("Reader"), reader.ObjectLinks.Single(x => x.Relation == "Controller"));
                    }
                }
                catch (Exception ex)
                {
                    // Log exception
                    Trace.WriteLine("Exception in UnlockReader " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Send a Lock Reader command
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void LockReader(MercuryReaderInfo reader)
        {
            // Same shape as PulseReader, with the lockDown command moniker.
            Task.Run(async () =>
            {
                try
                {
                    if (_client != null && _instanceInfo != null)
                    {
                        await _client.PublishEventAsync(_instanceInfo, "MercuryCommands", new MonikerItem() { Namespace = "MercuryServiceCommands", Nickname = "mercury:command-lockDown" }, DateTime.UtcNow, new { }, reader.AsObjectLink("Reader"), reader.ObjectLinks.Single(x => x.Relation == "Controller"));
                    }
                }
                catch (Exception ex)
                {
                    // Log exception
                    Trace.WriteLine("Exception in LockReader " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Send a Reset Reader command
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void ResetReader(MercuryReaderInfo reader)
        {
            // Same shape as PulseReader, with the reset command moniker.
            Task.Run(async () =>
            {
                try
                {
                    if (_client != null && _instanceInfo != null)
                    {
                        await _client.PublishEventAsync(_instanceInfo, "MercuryCommands", new MonikerItem() { Namespace = "MercuryServiceCommands", Nickname = "mercury:command-reset" }, DateTime.UtcNow, new { }, reader.AsObjectLink("Reader"), reader.ObjectLinks.Single(x => x.Relation == "Controller"));
                    }
                }
                catch (Exception ex)
                {
                    // Log exception
                    Trace.WriteLine("Exception in ResetReader " + ex.Message);
                }
            });
        }

        #region VideoXpert Specific Methods
        /// <summary>
        /// Determines whether this video xpert event exists.
        /// </summary>
        /// <returns> True if the VideoXpert event type is configured in AccessXpert.</returns>
        public bool VideoXpertEventExists()
        {
            bool exists = false;
            try
            {
                // Reloads the event-type cache first because refresh is true. It then needs
                // exactly one app with the service name and exactly one event type with the event
                // name. A missing or duplicated app or type throws and gives false.
                var evInfo = GetEventInfo(true).Single(x => x.Key.CommonName == VideoXpert_Service_CommonName).Value.Where(x => x.CommonName == VideoXpert_Event_CommonName).Single();
                if (evInfo != null)
                    exists = true;
            }
            catch
            {
            }

            return exists;
        }

        public string GetVideoXpertEventKey()
        {
            string key = string.Empty;
            try
            {
                // Uses the cached map without refreshing, so a type added since the last load is
                // not found until the cache is reloaded. Missing or duplicate entries give the
                // empty string.
                var appEv = GetEventInfo().Single(x => x.Key.CommonName == VideoXpert_Service_CommonName);
                var evInfo = appEv.Value.Where(x => x.CommonName == VideoXpert_Event_CommonName).Single();
                if (evInfo != null)
                    key = evInfo.Key;
            }
            catch { }
            return key;
        }
        /// <summary>
        /// Create a VideoXpert event and application.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool CreateVideoXpertEvent()
        {
            bool success = false;
            // Returns early when the type already exists. That check also reloads the event-type
            // cache.
            if (VideoXpertEventExists())
                return true;

            // There is no try block in this method, so errors from the server calls reach the
            // caller.
            if (_client != null && _instanceInfo != null)
            {
                // Add the VideoXpert Event Service application
                AppInfo app = new AppInfo() { ApiKey = VideoXpert_Service_APIKey, CommonName = VideoXpert_Service_CommonName };

                // Creates the app from the API key and common name constants. A null result ends
                // the method with false and no event type.
                var newApp = _client.AddAppAsync(_instanceInfo, app).Result;
                if (newApp != null)
                {
                    EventTypeInfo ev = new EventTypeInfo();
                    ev.Priority = 50;
                    ev.CommonName = VideoXpert_Event_CommonName;
                    ev.MessageTemplateLong = VideoXpert_Message_Template_Long;
                    ev.MessageTemplateShort = VideoXpert_Message_Template_Short;
                    // The long and short templates use the same SituationType, pNKey and pNValue
                    // placeholders as the property names that PublishVideoXpertEvent sends.
                    var addEvent = _client.AddEventTypeToAppAsync(newApp, ev).Result;
                    // The moniker set below is the namespace and nickname that
                    // PublishVideoXpertEvent publishes under.
                    if (addEvent != null)
                    {
                        // set moniker on event type
                        _client.SetMonikerAsync(addEvent, new MonikerItem() { Namespace = VideoXpert_Moniker_NameSpace, Nickname = VideoXpert_Moniker_NickName }).Wait();
                        success = true;
                        // The event-type cache was loaded before the add; reload it so that the new type is found.
                        GetEventInfo(true);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Publishes under the service API key and event moniker with no object links. The
        /// anonymous object's property names match the placeholders in the message template
        /// constants, and unused key and value pairs default to empty strings.
        /// </summary>
        public void PublishVideoXpertEvent(DateTime eventTime, string situationType, string Key1 = "", string Value1 = "", string Key2 = "", string Value2 = "", string Key3 = "", string Value3 = "")
        {
            if (_client != null && _instanceInfo != null)
                _client.PublishEventAsync(_instanceInfo, VideoXpert_Service_APIKey,
                    new MonikerItem() { Namespace = VideoXpert_Moniker_NameSpace, Nickname = VideoXpert_Moniker_NickName }
                    , eventTime, new { SituationType = situationType, p1Key = Key1, p1Value = Value1, p2Key = Key2, p2Value = Value2, p3Key = Key3, p3Value = Value3 }
                    , new ObjectLinkItem[] { });
        }

        /// <summary>
        /// Get the message object from the event Href
        /// </summary>
        /// <returns>EventMessageData.</returns>
        /// <param name="href">Reference to the message</param>
        public EventMessageData GetEventMessageByHref(string href)
        {
            EventMessageData eventMessageData = null;
            if (_client != null && _instanceInfo != null)
            {
                // Loads the message at the href with the logged-in client. Returns null when not
                // logged in.
                eventMessageData = _client.GetByHrefAsync<EventMessageData>(href).Result;
            }
            return eventMessageData;
        }
        /// <summary>
        /// Aknowledge the event message
        /// </summary>
        /// <param name="eventMessage">eventData</param>
        public void AcknowledgeEvent(EventMessageData eventMessage)
        {
            if (_client != null && _instanceInfo != null)
            {
                // The acknowledgement asks to close the event, carries the current UTC time and a
                // fixed comment, and is sent only when logged in.
                AlarmAcknowledgementItem aa = new AlarmAcknowledgementItem();
                aa.CloseEvent = true;
                aa.CreatedOn = DateTime.UtcNow;
                aa.Comment = "Acknowledged through AccessXpertVxEventService";
                _client.AddAlarmAcknowledgementAsync(eventMessage, aa);
            }
        }
        /// <summary>
        /// Gets whether there is an active subscriber.
        /// </summary>
        /// <value><c>true</c> if subscribed.</value>
        public bool IsSubscribed
        {
            // Reflects only that a Subscriber object exists. It stays true even when
            // ConnectForSignalAsync returned false.
            get
            {
                // if we have a subscriber object then we are subscribed
                return (_subscriber != null);
            }
        }

        /// <summary>
        /// Subscribes to events.
        /// </summary>
        /// <returns><c>true</c>, if events was subscribed, <c>false</c> otherwise.</returns>
        public bool SubscribeEvents(List<string> eventKeys)
        {
            bool connected = false;

            // The key filter is replaced before the login check, so it changes even when no
            // connection is attempted.
            _subscriptionEventKeys = eventKeys;

            try
            {
                if (_client != null && _instanceInfo != null)
                {
                    // Any earlier subscriber is disconnected first, so only one handler feeds the
                    // queue.
                    if (_subscriber != null)
                    {
                        _subscriber.DisconnectFromSignal();
                        _subscriber = null;
                    }
                    _subscriber = new Subscriber(_client);
                    // The handler is attached before connecting, so no event received after the
                    // connection is missed.
                    _subscriber.ReceiveEventData += Sub_ReceiveEventData;
                    // Connects to the EventsHub channel for this instance key, blocking until the
                    // result is known.
                    connected = _subscriber.ConnectForSignalAsync("EventsHub", _instanceInfo.Key).Result;
                    Trace.WriteLineIf(_debugLevel > 0, "SubscribeEvents " + connected);
                }
            }
            catch (Exception ex)
            {
                // Log exception
                Trace.WriteLineIf(_debugLevel > 1, "Exception in SubscribeEvents " + ex.Message);
                // After an exception no subscriber is kept, so IsSubscribed reads false.
                _subscriber = null;
            }
            return connected;
        }

        /// <summary>
        /// Queues an event only when its type key is in the current filter list and drops the rest.
        /// The handler completes synchronously.
        /// </summary>
        private Task Sub_ReceiveEventData(object sender, EventDataEventArgs e)
        {
            if (_subscriptionEventKeys.Contains(e.Data.EventTypeKey))
            {
                Trace.WriteLineIf(_debugLevel > 2, $"Event queued {e.Data.EventTypeKey}\t{e.Data.OccurredOn}\t{e.Data.MessageLong}");
                _eventMessageQueue.Enqueue(e.Data);
            }
            else
            {
                Trace.WriteLineIf(_debugLevel > 3, $"Event discarded {e.Data.EventTypeKey}\t{e.Data.OccurredOn}\t{e.Data.MessageLong}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Drains whatever the queue holds, including events that arrive before the loop sees it
        /// empty. Always returns a list, empty when nothing was queued.
        /// </summary>
        public List<EventMessageData> GetQueuedEvents()
        {
            List<EventMessageData> events = new List<EventMessageData>();

            while (!_eventMessageQueue.IsEmpty)
            {
                EventMessageData em;
                // TryDequeue can fail if another reader took the item first, and the loop then
                // checks IsEmpty again.
                if (_eventMessageQueue.TryDequeue(out em))
                {
                    events.Add(em);
                }
            }

            return events;
        }
        #endregion
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        bool alreadyDisposed = false; // To detect redundant calls to dispose

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            // The managed cleanup has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool isDisposing)
        {
            if (alreadyDisposed)
                return;

            // The subscriber is a managed object, so it is disconnected only on the explicit
            // Dispose path, not from the finalizer.
            if (isDisposing) // then is called from the Dispose method. Object implements IDisposable must call it.
            {
                // Free other managed, disposable objects here

                if (_subscriber != null)
                {
                    _subscriber.DisconnectFromSignal();
                    _subscriber = null;
                }
            }
            // mark this instance as disposed
            alreadyDisposed = true;
        }
        #endregion
        /// <summary>
        /// These names are used both to create the app, event type and moniker and to find them
        /// again, so creation and lookup must see the same values.
        /// </summary>
        public static string VideoXpert_Service_APIKey = "VXService";
        public static string VideoXpert_Service_CommonName = "VideoXpert Service";
        public static string VideoXpert_Event_CommonName = "VideoXpert Event";
        /// <summary>
        /// The long template shows three key and value pairs, while the short one shows only the
        /// first.
        /// </summary>
        public static string VideoXpert_Message_Template_Long = "VideoXpert Event {SituationType} ({p1Key}:{p1Value} {p2Key}:{p2Value} {p3Key}:{p3Value})";
        public static string VideoXpert_Message_Template_Short = "VideoXpert Event {SituationType} ({p1Key}:{p1Value})";
        public static string VideoXpert_Moniker_NameSpace = "VxEvents";
        public static string VideoXpert_Moniker_NickName = "VxSituation";

        /// <summary>
        /// Set by the constructor, and used for every Client this class creates.
        /// </summary>
        private string _feenicsHostUrl = String.Empty;
        private string _instanceName = String.Empty;
        /// <summary>
        /// Filled by Login from its arguments.
        /// </summary>
        private string _userName = String.Empty;
        private string _passWord = String.Empty;
    }
}
