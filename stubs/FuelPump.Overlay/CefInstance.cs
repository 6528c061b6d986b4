/*
 * Stand-in for the embedded browser engine that FuelPump shows over a game. It renders nothing: a
 * page is fetched from the stand-in server (StandIn.ServiceEndpoint, keeping the page's path and
 * query, with the headers and cookies given to the instance), and the page's answer lists the
 * events its script would raise ({"events":[{"name":..,"data":..}]}). An error status is a page
 * load error, no answer in time a page load timeout. Input reaches no page; closing the overlay and
 * an overlay failure reported by the game end the waits registered on the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIn;

namespace FuelPump.Overlay
{
    public class CefResult
    {
        public string EventName { get; set; }
        public string EventData { get; set; }
    }

    /// <summary>One registration for the close button and for failures of the instance's pages.</summary>
    public class OverlayEvents
    {
        internal readonly TaskCompletionSource<bool> Closed = new TaskCompletionSource<bool>();
        internal readonly TaskCompletionSource<bool> Failed = new TaskCompletionSource<bool>();

        public Task<bool> CloseButtonClicked => Closed.Task;
    }

    public class CefInstanceManager
    {
        public class InstanceCreationFailedException : Exception { }

        private readonly ConcurrentDictionary<int, CefInstance> _instances = new ConcurrentDictionary<int, CefInstance>();
        private int _lastId;

        internal Size WindowSize { get; private set; }

        public CefInstance CreateInstance()
        {
            var instance = new CefInstance(this, System.Threading.Interlocked.Increment(ref _lastId));
            _instances[instance.GetInstanceId()] = instance;
            return instance;
        }

        /// <summary>The live instance with this id, or null.</summary>
        public CefInstance GetInstance(int instanceId)
        {
            _instances.TryGetValue(instanceId, out var instance);
            return instance;
        }

        public void SetWindowSize(int width, int height)
        {
            WindowSize = new Size(width, height);
        }

        internal void Remove(CefInstance instance)
        {
            _instances.TryRemove(instance.GetInstanceId(), out _);
        }
    }

    public class CefInstance : IDisposable
    {
        public class PageLoadError
        {
            public PageLoadError(int errorCode) { ErrorCode = errorCode; }
            public int ErrorCode { get; }
        }

        public class PageLoadException : Exception
        {
            public PageLoadException(PageLoadError error) : base("page load failed: " + error.ErrorCode) { Error = error; }
            public PageLoadError Error { get; }
        }

        public class PageLoadTimeoutException : Exception { }

        public class OverlayFailureException : Exception { }

        private class Waiter
        {
            public string[] Names;
            public readonly Dictionary<string, CefResult> Seen = new Dictionary<string, CefResult>();
            public readonly TaskCompletionSource<CefResult[]> Done = new TaskCompletionSource<CefResult[]>();
        }

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly CefInstanceManager _manager;
        private readonly int _id;
        private readonly ConcurrentDictionary<string, string> _headers = new ConcurrentDictionary<string, string>();
        private readonly List<Cookie> _cookies = new List<Cookie>();
        private readonly List<OverlayEvents> _registrations = new List<OverlayEvents>();
        private readonly List<Waiter> _waiters = new List<Waiter>();

        internal CefInstance(CefInstanceManager manager, int id)
        {
            _manager = manager;
            _id = id;
        }

        public int GetInstanceId() => _id;

        /// <summary>The overlay covers the game's window.</summary>
        public Rectangle GetRect() => new Rectangle(Point.Empty, _manager.WindowSize);

        public OverlayEvents RegisterOverlayEvents()
        {
            var events = new OverlayEvents();
            lock (_registrations)
                _registrations.Add(events);
            return events;
        }

        /// <summary>Local pages: nothing to fetch.</summary>
        public Task ShowLoadingPage() => Task.FromResult(true);

        public Task ShowErrorPage(string message) => Task.FromResult(true);

        public void AddDataToHeader(string name, string value) => _headers[name] = value;

        public void RemoveDataFromHeader(string name) => _headers.TryRemove(name, out _);

        public void AddCookie(Cookie cookie)
        {
            lock (_cookies)
                _cookies.Add(cookie);
        }

        public Task<CefResult[]> WaitForAllEvents(string[] names)
        {
            var waiter = new Waiter { Names = names };
            lock (_waiters)
                _waiters.Add(waiter);
            return waiter.Done.Task;
        }

        /// <summary>No stand-in page sends the browser to a blacklisted address.</summary>
        public Task<string> WaitForBlacklistedUrl() => new TaskCompletionSource<string>().Task;

        public void Navigate(Uri uri)
        {
            Task.Run(() => Load(uri));
        }

        private async Task Load(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoint.Url(uri.PathAndQuery));
            foreach (var header in _headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            lock (_cookies)
                if (_cookies.Count > 0)
                    request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", _cookies.Select(c => c.Name + "=" + c.Value)));
            try
            {
                var response = await Http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    Fail(new PageLoadException(new PageLoadError((int)response.StatusCode)));
                    return;
                }
                var page = JObject.Parse(await response.Content.ReadAsStringAsync());
                foreach (var ev in page["events"] ?? new JArray())
                    Raise((string)ev["name"], (string)ev["data"]);
            }
            catch (TaskCanceledException)
            {
                Fail(new PageLoadTimeoutException());
            }
            catch (HttpRequestException)
            {
                Fail(new PageLoadException(new PageLoadError(-1)));
            }
        }

        private void Raise(string name, string data)
        {
            lock (_waiters)
            {
                foreach (var waiter in _waiters.Where(w => w.Names.Contains(name)).ToList())
                {
                    waiter.Seen[name] = new CefResult { EventName = name, EventData = data };
                    if (waiter.Names.All(waiter.Seen.ContainsKey))
                    {
                        _waiters.Remove(waiter);
                        waiter.Done.TrySetResult(waiter.Names.Select(n => waiter.Seen[n]).ToArray());
                    }
                }
            }
        }

        /// <summary>The stand-in draws no page, so input has nowhere to go.</summary>
        public void SendKeyEvent(int type, long keyCode, bool ctrlDown) { }

        public void SendMouseEvent(int x, int y, int button, bool mouseUp, int clickCount) { }

        public void SendMouseMoveEvent(int x, int y, bool leftMouseDown) { }

        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY) { }

        /// <summary>The user closed the overlay.</summary>
        public void Close()
        {
            foreach (var events in Registrations())
                events.Closed.TrySetResult(true);
        }

        /// <summary>The game reported that it could not show the overlay.</summary>
        public void OverlayFailed() => Fail(new OverlayFailureException());

        private void Fail(Exception e)
        {
            foreach (var events in Registrations())
                events.Failed.TrySetException(e);
        }

        private List<OverlayEvents> Registrations()
        {
            lock (_registrations)
                return _registrations.ToList();
        }

        /// <summary>Completes with the task, or ends with the failure or the closing the registration sees first.</summary>
        public static async Task<T> WrapPageLoad<T>(Task<T> task, OverlayEvents events)
        {
            var first = await Task.WhenAny(task, events.Failed.Task, events.Closed.Task);
            if (first == task)
                return await task;
            if (first == events.Closed.Task)
                throw new OperationCanceledException();
            await events.Failed.Task;
            throw new InvalidOperationException();
        }

        public void Dispose()
        {
            _manager.Remove(this);
        }
    }
}
