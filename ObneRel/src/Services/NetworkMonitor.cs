using System.Net.Http;
using System.Windows.Threading;

namespace ObneRel.Services;

/// <summary>
/// Состояние сети одним набором сигналов: событие смены статуса сети +
/// профиль подключения (лимитки/роуминг) + активная проба реальным
/// HTTP-запросом. Таймаут короткий — это вопрос о текущем состоянии, а не ждать
/// 60с на мёртвом канале.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    private readonly HttpClient _http;
    private readonly DispatcherTimer _timer;

    public bool Online { get; private set; } = true;
    public bool Metered { get; private set; }
    public bool Wifi { get; private set; }
    public event Action? Changed;

    public NetworkMonitor(HttpClient http)
    {
        _http = http;
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += OnStatusChanged;
        Update();
        // Активная проба — редко: флап сети ловится и сам, событием. Это страховка
        // для случаев, когда событие прозевано (сон ПК и т.п.).
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The timer only probes while offline, as a way back online; a drop in the network while
        // online is left to the status event.
        _timer.Tick += async (_, _) => { if (!Online) await ProbeAsync(); };
        _timer.Start();
    }

    private void OnStatusChanged(object? sender)
        => System.Windows.Application.Current?.Dispatcher.InvokeAsync(Update);

    private void Update()
    {
        bool online = false, metered = false, wifi = false;
        try
        {
            var p = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (p is not null)
            {
                var level = p.GetNetworkConnectivityLevel();
                online = level is Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess
                    or Windows.Networking.Connectivity.NetworkConnectivityLevel.ConstrainedInternetAccess;
                var c = p.GetConnectionCost();
                // Fixed or Variable cost, roaming, or being over the data limit all count as
                // metered; with no cost information the link is treated as not metered.
                metered = c is not null && (c.NetworkCostType is
                    Windows.Networking.Connectivity.NetworkCostType.Fixed
                    or Windows.Networking.Connectivity.NetworkCostType.Variable
                    || c.Roaming || c.OverDataLimit);
                wifi = p.IsWlanConnectionProfile;
            }
        }
        catch (Exception ex)
        {
            Core.Log.Warn("network: " + ex.Message);
            // Если профиль узнать нельзя (очень старая оболочка) — считаем сеть
            // рабочей, иначе падаем в офлайн и не пускаем ни на что.
            online = true;
        }
        Set(online, metered, wifi);
    }

    private void Set(bool online, bool metered, bool wifi)
    {
        // Changed is raised only on a real change, so repeated events cause no extra
        // notifications.
        if (online == Online && metered == Metered && wifi == Wifi) return;
        Online = online; Metered = metered; Wifi = wifi;
        Core.Log.Info($"network: online={online} metered={metered} wifi={wifi}");
        Changed?.Invoke();
    }

    /// <summary>Быстрая проба: 204 с generate_204 — чисто, без загрузки страницы.
    /// Любой другой ответ (редирект портала и т.п.) считаем офлайном. Дольше 2с — не ждём.</summary>
    public async Task<bool> ProbeAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var resp = await _http.GetAsync(
                "https://www.gstatic.com/generate_204",
                HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Only 204 counts. Any other code, a portal's 200 page or a redirect included, counts
            // as offline.
            var ok = resp.StatusCode == System.Net.HttpStatusCode.NoContent;
            Set(ok, Metered, Wifi);
            return ok;
        }
        catch
        {
            // A timeout after 2 s, a DNS failure or any other exception all mean offline, but the
            // metered and wifi flags are kept.
            Set(false, Metered, Wifi);
            return false;
        }
    }

    /// <summary>Проба конкретного адреса HTTP-запросом: любой ответ ниже 500 —
    /// хост доступен; ошибка или таймаут — нет.</summary>
    public async Task<bool> ProbeHostAsync(string url, int timeoutMs = 6000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Any status code from 100 to 499, including 404 or 403, counts as reachable, because
            // the server did answer.
            return resp.StatusCode < System.Net.HttpStatusCode.InternalServerError;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= OnStatusChanged;
        _timer.Stop();
    }
}
