using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services
{
    /// <summary>
    /// Validation result for one domain, cached by LicenseService.
    /// </summary>
    public record LicenseState(
        bool IsValid,
        bool IsEnforced,
        string? Error,
        LicensePayload? Payload,
        string Domain)
    {
        /// <summary>
        /// Whole days are truncated and clamped at zero. For example, 6.9 days left gives 6, and an
        /// expired key gives 0.
        /// </summary>
        public int DaysLeft => Payload == null
            ? 0
            : Math.Max(0, (int)(Payload.ExpiresUtc - DateTime.UtcNow).TotalDays);

        /// <summary>
        /// This is true only for valid keys with 0 to 7 days left.
        /// </summary>
        public bool IsExpiringSoon => IsValid && DaysLeft <= 7;
    }

    /// <summary>
    /// Caches the stored key and the state of one domain in memory. SettingsService is resolved
    /// from a new scope, so this class does not hold a scoped dependency.
    /// </summary>
    public class LicenseService
    {
        private readonly IServiceScopeFactory byt;

        private readonly Services.LicenseKeyFactory byu;

        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment byv;



        private readonly LicenseOptions _options;



        // کش در حافظه تا هر صفحه کلید لایسنس را از دیتابیس نخواند

        private readonly object _sync;

        private readonly SemaphoreSlim _load;

        private bool _loaded;

        private string? _key;

        private LicenseState? _state;

        private string? _stateDomain;



        public LicenseService(IServiceScopeFactory scopeFactory, LicenseKeyFactory keyFactory, Microsoft.Extensions.Options.IOptions<LicenseOptions> options, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)

        {

            byt = scopeFactory;

            byu = keyFactory;

            this.byv = env;

            _options = options.Value;

            _sync = new object();

            _load = new SemaphoreSlim(1, 1);

        }



        /// <summary>آیا اجبار فعال است. حالت خودکار: فقط در محیط عملیاتی و روی نصب مشتری — سرور لایسنس هرگز.</summary>

        public bool Enforced

        {

            get

            {

                // An explicit Enforce setting overrides the environment rule.
                if (_options.Enforce.HasValue)

                {

                    return _options.Enforce.Value;

                }

                // Automatic mode enforces outside Development and never on the licence server.
                return !this.byv.IsDevelopment() && !_options.IsLicenseServer;

            }

        }



        /// <summary>این نصب سایت ما (محل فروش کلید) است.</summary>

        public bool IsLicenseServer => _options.IsLicenseServer;



        /// <summary>نشانی سایت ما برای راهنمای تمدید همین پیام.</summary>

        public string ServerUrl => _options.ServerUrl.TrimEnd('/');



        /// <summary>

        /// نشانی فروش لایسنس که در پیام منقضی به دکمهٔ «خرید تمدید» پیوند می‌شود.

        /// - نصب سرور: صفحهٔ خود همین سایت (نسبی، چون بومی است)

        /// - نصب مشتری: صفحهٔ فروش روی ServerUrl؛ اگر ServerUrl به خود همین سایت اشاره کند، بدون پیوند.

        /// </summary>
        public string? GetPlansUrl(string requestBaseUrl)
        {
            if (IsLicenseServer)
            {
                return "/License/Plans";
            }
            var serverUrl = ServerUrl;
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return null; // سرور فروش نامشخص: بدون پیوند، به‌جای پیوند مرده

            }
            return PointsToSelf(requestBaseUrl) ? null : $"{serverUrl}/License/Plans";
        }



        /// <summary>سرور فروش لایسنس همین سایت است (نه نصب دیگر مشتری)؟</summary>
        public bool PointsToSelf(string requestBaseUrl)
        {
            static string Strip(string host) =>
                host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
            // If either URL cannot be parsed, the result is false and the link is kept.
            return Uri.TryCreate(ServerUrl, UriKind.Absolute, out var server)
                && Uri.TryCreate(requestBaseUrl, UriKind.Absolute, out var self)
                && string.Equals(Strip(server.Host), Strip(self.Host), StringComparison.OrdinalIgnoreCase)
                && server.Port == self.Port;
        }



        public async Task<LicenseState> GetStateAsync(string? requestHost = null, CancellationToken ct = default)
        {
            // A configured Domain takes precedence over the request host.
            var domain = LicenseKeyFactory.NormalizeDomain(string.IsNullOrWhiteSpace(_options.Domain) ? requestHost : _options.Domain);
            if (TryFromMemory(domain, out var cached))
            {
                return cached;
            }

            // Only one caller reads the key from settings at a time.
            await _load.WaitAsync(ct);

            try
            {

                // Another caller may have loaded the key while this one waited.
                if (TryFromMemory(domain, out cached)) return cached;



                await using var scope = byt.CreateAsyncScope();

                var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();

                var key = await settings.GetAsync("License:Key", ct);



                // Key and loaded flag are set together under the lock, so TryFromMemory never sees
                // one without the other.
                lock (_sync)

                {

                    _key = key;

                    _loaded = true;

                }



                return Store(key, domain);

            }

            finally

            {

                _load.Release();

            }

        }



        /// <summary>
        /// The next GetStateAsync call reads the key from settings again.
        /// </summary>
        public void Invalidate()

        {

            lock (_sync)

            {

                _loaded = false;

                _key = null;

                _state = null;

                _stateDomain = null;

            }

        }



        /// <summary>بازخوانی از کش، و اگر دامنه عوض شده یا کش خالی بود، اعتبارسنجی مجدد.</summary>
        private bool TryFromMemory(string domain, out LicenseState state)
        {
            lock (_sync)
            {
                if (!_loaded)
                {
                    state = null!;
                    return false;
                }
                // For the same domain, expiry is reapplied, so a key that lapses while cached
                // turns invalid without a reload.
                if (_state != null && _stateDomain == domain)
                {
                    state = ApplyExpiry(_state);
                    _state = state;
                    return true;
                }
                // For a different domain, the cached key is revalidated without reading the
                // database. This replaces the cached state, so only one domain is held.
                state = Store(_key, domain);
                return true;
            }
        }

        private LicenseState Store(string? key, string domain)

        {

            var (ok, payload, error) = byu.Validate(key, domain);

            var state = ApplyExpiry(new LicenseState(ok, Enforced, error, payload, domain));



            _state = state;

            _stateDomain = domain;

            return state;

        }



        /// <summary>کلیدی که همین الان منقضی شده، باید معتبر شمرده نشود.</summary>

        private static LicenseState ApplyExpiry(LicenseState state)

        {

            // Invalid states and states without a payload pass through unchanged. A key stays
            // valid up to and including its exact expiry instant.
            if (!state.IsValid || state.Payload == null || state.Payload.ExpiresUtc >= DateTime.UtcNow)

            {

                return state;

            }

            return state with { IsValid = false, Error = "اعتبار لایسنس در " + JalaliDate.ToJalaliDate(state.Payload.ExpiresUtc.ToLocalTime()) + " تمام شده است." };

        }



        /// <summary>ثبت کلید جدید؛ در صورت اعتبار، ذخیره می‌شود.</summary>

        public async Task<(bool Ok, string? Error)> ActivateAsync(SettingsService settings, string key, string requestHost, CancellationToken ct = default)

        {

            var domain = LicenseKeyFactory.NormalizeDomain(string.IsNullOrWhiteSpace(_options.Domain) ? requestHost : _options.Domain);

            // The key is checked before saving, so a key that fails validation is never stored.
            var (ok, _, error) = byu.Validate(key, domain);



            if (!ok)

            {

                return (false, error);

            }



            await settings.SetAsync("License:Key", key.Trim(), ct);

            // Invalidation after saving makes the next state read use the new key.
            Invalidate();

            return (true, null);

        }

    }
}
