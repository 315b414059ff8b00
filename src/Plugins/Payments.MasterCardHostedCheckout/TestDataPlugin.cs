/*
 * Works out and caches a licensing status for the plugin. A serial number read from settings is
 * matched against store URLs by an XOR-based hash. A matching serial must then be confirmed by an
 * RSA-signed proof file, kept on disk or fetched from a license server. Anything short of that
 * falls back to a 30-day trial whose start is stored encoded in settings. GetLicenseStatusAsync
 * and GetStoreUrlAsync copy results from static fields shared by all instances, and run
 * CheckDomain under a one-slot semaphore only when that static cache is empty.
 * RenewTrialPeriodAsync asks the server for a new trial start and clears the cache.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Security.Cryptography;
    using global::System.Text;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::System.Globalization;

    using Nop.Core.Domain.Customers;
    using Nop.Core.Infrastructure;

    using Nop.Services.Configuration;
    using Nop.Services.Localization;
    using Nop.Services.Logging;
    using Nop.Services.Stores;

    using Newtonsoft.Json;

    /// <summary>
    /// Each instance keeps its own status, store name, trial end, error list and debug trace, while
    /// the static fields below carry the last completed result across instances.
    /// </summary>
    public class TestDataPlugin
    {
        public TestDataPlugin()
        {
            // The file provider is resolved once per instance and used for every proof-file path,
            // read, write and delete.
            _fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
            _errors = new List<string>();
            _debug = new StringBuilder();
        }

        #region Внутренние классы, методы валидации

        /// <summary>
        /// JSON body posted to license.aspx; ProductSysName comes from PluginLog.SystemName2 and
        /// StoreUrl from the store name left by the serial check.
        /// </summary>
        public class ValidationRequest
        {
            public string ProductSysName { get; set; } = string.Empty;
            public string StoreUrl { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
        }
        /// <summary>
        /// Successful license.aspx reply; only when Success is true are Signature, PublicKey and
        /// Timestamp turned into a ProofFile and written to disk.
        /// </summary>
        public class ValidationResponse
        {
            public DateTime Timestamp { get; set; }
            public string Signature { get; set; } = string.Empty;
            public string PublicKey { get; set; } = string.Empty;
            public bool Success { get; set; }
        }
        /// <summary>
        /// Parsed from a non-success license.aspx body only to pull out Error for the error list.
        /// </summary>
        public class ValidationError
        {
            public bool Success { get; set; }
            public string Error { get; set; } = string.Empty;
        }
        /// <summary>
        /// Shape of proof.json on disk; VerifyProofFile checks Signature against the serial number
        /// joined to Timestamp, using the PublicKey stored alongside.
        /// </summary>
        public class ProofFile
        {
            public DateTime Timestamp { get; set; }
            public string Signature { get; set; } = string.Empty;
            public string PublicKey { get; set; } = string.Empty;
        }
        /// <summary>
        /// TrialStartEncoded carries the current encoded trial-start setting, or an empty string
        /// when none is stored.
        /// </summary>
        public class RenewTrialRequest
        {
            public string ProductSysName { get; set; } = string.Empty;
            public string StoreUrl { get; set; } = string.Empty;
            public string TrialStartEncoded { get; set; } = string.Empty;
        }
        /// <summary>
        /// Used for both success and error replies of renewtrial.aspx; a non-empty
        /// TrialStartEncoded replaces the stored trial setting.
        /// </summary>
        public class RenewTrialResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; } = string.Empty;
            public string TrialStartEncoded { get; set; } = string.Empty;
        }

        /// <summary>
        /// Статические поля - результат последней проверки
        /// </summary>
        static LicenseStatus? _cachedStatus = null;
        /// <summary>
        /// _cachedStatus is the cache-present marker in GetLicenseStatusAsync and _cachedStore the
        /// marker in GetStoreUrlAsync; CheckDomain sets all three together in its finally block, so
        /// they always come from the same run.
        /// </summary>
        static string _cachedStore = null;
        static DateTime? _cachedTrialEnd = null;

        /// <summary>
        /// SemaphoreSlim предотвращает race condition между параллельными вызовами
        /// -> предотвращает параллельные HTTP-запросы CheckDomain
        /// </summary>
        static readonly SemaphoreSlim _checkLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Answers from the instance field first, then from the static cache, and only then runs
        /// CheckDomain under _checkLock. Status, store and trial end are copied as a set so they
        /// stay consistent with one another.
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            if (_status.HasValue)
                return _status.Value;

            // Статический кэш — приоритетный вариант
            if (_cachedStatus.HasValue)
            {
                _status = _cachedStatus;
                _storeName = _cachedStore;
                _trialPeriodEnd = _cachedTrialEnd;
                return _status.Value;
            }

            // The semaphore is static with one slot, so at most one CheckDomain runs at a time
            // across all instances.
            await _checkLock.WaitAsync();
            try
            {
                // Внутри lock ещё раз проверяем кэш:
                // пока этот поток ждал lock, другой мог уже записать результат
                if (_cachedStatus.HasValue)
                {
                    _status = _cachedStatus;
                    _storeName = _cachedStore;
                    _trialPeriodEnd = _cachedTrialEnd;
                    return _status.Value;
                }
                // CheckDomain sets _status itself and fills the static cache in its finally block,
                // so callers still waiting on the lock take the cached branch above.
                await CheckDomain();
            }
            finally
            {
                // Released in finally so an exception from CheckDomain does not leave the lock
                // held and block every later check.
                _checkLock.Release();
            }

            // CheckDomain assigns _status before any awaited work, so the value is set whenever
            // execution reaches here; an exception from CheckDomain propagates instead.
            return _status.GetValueOrDefault();
        }

        /// <summary>
        /// Same cache flow as GetLicenseStatusAsync but keyed on the store name. A blank instance
        /// name does not count as cached, yet an empty static name does, because the static test is
        /// only against null.
        /// </summary>
        public async Task<string> GetStoreUrlAsync()
        {
            if (!string.IsNullOrWhiteSpace(_storeName))
                return _storeName;

            if (_cachedStore != null)
            {
                _storeName = _cachedStore;
                _status = _cachedStatus;
                _trialPeriodEnd = _cachedTrialEnd;
                return _storeName;
            }

            await _checkLock.WaitAsync();
            try
            {
                if (_cachedStore != null)
                {
                    _storeName = _cachedStore;
                    _status = _cachedStatus;
                    _trialPeriodEnd = _cachedTrialEnd;
                    return _storeName;
                }
                await CheckDomain();
            }
            finally
            {
                _checkLock.Release();
            }

            // Can be empty when neither a store URL nor the host produced a name; for a
            // special-package serial it is the raw first store URL, not a cleaned one.
            return _storeName;
        }

        public bool HasErrors()
        {
            return _errors.Any();
        }
        /// <summary>
        /// Returns the live list, not a copy, so its contents change when a later check, renewal or
        /// proof deletion clears or adds to it.
        /// </summary>
        public IList<string> GetErrors()
        {
            return _errors;
        }
        /// <summary>
        /// The trace is replaced with a new builder at the start of each CheckDomain and
        /// RenewTrialPeriodAsync, so it holds only the latest run.
        /// </summary>
        public string GetDebug()
        {
            return _debug.ToString();
        }
        /// <summary>
        /// Empty until SetTrialPeriod has run in a check. The unescaped slash in the custom format
        /// is replaced by the current culture's date separator.
        /// </summary>
        public string GetTrialPeriodEnd()
        {
            if (!_trialPeriodEnd.HasValue)
                return string.Empty;

            return _trialPeriodEnd.Value.ToString(@"dd/MM/yyyy");
        }
        /// <summary>
        /// Resets cache and instance state, then chooses a status. No serial leads straight to the
        /// trial. A mismatched serial whose store name starts with localhost gives Development, and
        /// any other mismatch goes to the trial. A match must be confirmed by a proof file, retried
        /// once after deletion, with BadProof plus trial on failure. Exceptions are not caught
        /// here, but the finally block still caches whatever state was reached.
        /// </summary>
        private async Task CheckDomain()
        {
            _cachedStatus = null;
            _cachedStore = null;
            _cachedTrialEnd = null;

            // The trace and error list are reset so they describe only this run.
            _debug = new StringBuilder();
            _status = LicenseStatus.Unregistered;
            _trialPeriodEnd = null;
            _storeName = "";
            _errors.Clear();

            try
            {
                // Read with an empty default, so a missing setting and a blank one take the same
                // trial path below.
                string serialNumber = await EngineContext.Current.Resolve<ISettingService>().GetSettingByKeyAsync<string>(PluginLog.SystemName3, "");
                _debug.AppendLine($"serialnumber:{serialNumber}");

                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    // SetTrialPeriod leaves _status as Unregistered unless the trial has run out,
                    // in which case it becomes TrialExpired.
                    await SetTrialPeriod();
                    return;
                }

                serialNumber = serialNumber.Trim();

                _status = await CheckWithSerialNumberAsync(serialNumber);
                _debug.AppendLine();
                _debug.AppendLine($"result\t\t{_status.ToString()}");
                _debug.AppendLine($"storename\t\t{_storeName}");

                // Whenever the result is not Registered, CheckWithSerialNumberAsync has last set
                // _storeName to the cleaned current host. A localhost host therefore yields
                // Development, even for BadSerialNumber or Expired, without starting a trial.
                if (_status != LicenseStatus.Registered && _storeName.StartsWith("localhost"))
                {
                    _status = LicenseStatus.Development;
                    _debug.AppendLine("development mode detected (no store)");
                    return;
                }

                // Expired and BadSerialNumber also take this path, keeping their status unless
                // SetTrialPeriod finds the trial over and overwrites it with TrialExpired.
                if (_status != LicenseStatus.Registered)
                {
                    await SetTrialPeriod();
                    return;
                }

                _debug.AppendLine("local proof trying");
                // LoadProofFileAsync reads proof.json if present and otherwise requests one from
                // the server, so null here means no usable file was read and the download failed.
                ProofFile proof = await LoadProofFileAsync(serialNumber);
                if (proof == null)
                {
                    _debug.AppendLine("proof file not found after download");
                    _status = LicenseStatus.BadProof;
                    await SetTrialPeriod();
                    return;
                }

                bool local = VerifyProofFile(proof, serialNumber);
                _debug.AppendLine($"proof file is {local}");

                if (!local)
                {
                    _debug.AppendLine("deleting invalid proof");
                    // The stored file is removed so the second load cannot read it again and must
                    // fetch a fresh proof; DeleteProofFile also clears the errors recorded so far,
                    // including any verification message.
                    DeleteProofFile();

                    proof = await LoadProofFileAsync(serialNumber);
                    if (proof == null)
                    {
                        _debug.AppendLine("proof file not found after download");
                        _status = LicenseStatus.BadProof;
                        await SetTrialPeriod();
                        return;
                    }

                    local = VerifyProofFile(proof, serialNumber);
                    _debug.AppendLine($"proof file is {local}");

                    if (!local)
                    {
                        _status = LicenseStatus.BadProof;
                        await SetTrialPeriod();
                        // Added after SetTrialPeriod, so the verification error survives alongside
                        // the trial status.
                        _errors.Add("Ошибка верификации подписи");
                        return;
                    }
                }

                _status = LicenseStatus.Registered;
                _debug.AppendLine($"result\t\t{_status.ToString()}");
            }
            finally
            {
                // Runs on success, early return and exception alike, so the static cache always
                // reflects the last attempt, including a partial one.
                _cachedStatus = _status;
                _cachedStore = _storeName;
                _cachedTrialEnd = _trialPeriodEnd;
            }
        }

        /// <summary>
        /// Ignores both caches and always runs CheckDomain, still under the shared lock; the new
        /// result lands in this instance and in the static cache.
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            await _checkLock.WaitAsync();
            try
            {
                await CheckDomain();
            }
            finally
            {
                _checkLock.Release();
            }
        }
        /// <summary>
        /// Checks the serial number against the store urls and the current host
        /// </summary>
        /// <param name="serialnumber"></param>
        /// <returns></returns>
        private async Task<LicenseStatus> CheckWithSerialNumberAsync(string serialnumber)
        {
            // A serial starting with S71, at least 12 characters long and with 10 or 16 at
            // positions 10–11 carries an encoded date. When that date decodes and is not expired,
            // only the text after the first 12 characters is compared with the store hash, using
            // the date text. Any other serial is compared whole with an empty date.
            _debug.AppendLine("checking serial number");
            serialnumber = serialnumber.Trim();
            string date = "";
            LicenseStatus result = LicenseStatus.Unregistered;

            var stores = await EngineContext.Current.Resolve<IStoreService>().GetAllStoresAsync();

            if (serialnumber.StartsWith("S71") && serialnumber.Length >= 12)
            {
                var terminator = serialnumber.Substring(10, 2);
                if (terminator.Equals("10") || terminator.Equals("16"))
                {
                    int day = 0;
                    int month = 0;
                    int year = 0;
                    // Positions 2–3, 4–5 and 6–9 hold the day, month and year fields; any
                    // non-numeric field marks the serial BadSerialNumber but still lets the whole
                    // serial go to the hash checks.
                    if (!int.TryParse(serialnumber.Substring(2, 2), out day) ||
                        !int.TryParse(serialnumber.Substring(4, 2), out month) ||
                        !int.TryParse(serialnumber.Substring(6, 4), out year))
                    {
                        _debug.AppendLine("failed to parse len-dates");
                        _errors.Add("Ошибка декодирования сриального знака(len-dates)");
                        result = LicenseStatus.BadSerialNumber;
                    }
                    else if (day == 0 || month == 0 || year == 0)
                    {
                        _debug.AppendLine("0-value date in len-dates");
                        result = LicenseStatus.BadSerialNumber;
                    }
                    else
                    {
                        // The fields are offset before use; for example, a day field of 40 becomes
                        // day 4.
                        day -= 36;
                        month -= 32;
                        year -= 4136;
                        DateTime? nnDate = null;

                        try
                        {
                            // An out-of-range result, such as month 13, day 31 in a 30-day month,
                            // or a year below 1, makes the constructor throw, and that becomes
                            // null.
                            nnDate = new DateTime(year, month, day);
                        }
                        catch
                        {
                            nnDate = null;
                        }

                        if (!nnDate.HasValue)
                        {
                            _debug.AppendLine("plugin snippet date error");
                            _errors.Add("Ошибка даты в плагине(error of date in plugin snippet)");
                            result = LicenseStatus.BadSerialNumber;
                        }
                        else
                        {
                            DateTime sDate = nnDate.Value;
                            // The decoded date plus one year and two days must not fall before
                            // PluginLog.NopCommerceReleaseDate; an earlier sum marks the serial
                            // Expired, and no date is then used for matching.
                            sDate = sDate.AddYears(1);
                            sDate = sDate.AddDays(2);
                            if (sDate < PluginLog.NopCommerceReleaseDate)
                            {
                                _debug.AppendLine("plugin snippet date shows expired(expired)");
                                result = LicenseStatus.Expired;
                            }
                            else
                            {
                                // With terminator 16 the result is already Registered, so a
                                // non-blank first store URL ends the method at once. Otherwise the
                                // hash checks below only decide which store name is left in
                                // _storeName.
                                if (terminator.Equals("16"))
                                {
                                    _debug.AppendLine("plugin snippet date shows special package(special package)");
                                    result = LicenseStatus.Registered;

                                    var firstStore1 = stores.FirstOrDefault();
                                    if (firstStore1 != null)
                                    {
                                        _debug.AppendLine($"first_store = {firstStore1.Url}");
                                        if (!string.IsNullOrWhiteSpace(firstStore1.Url))
                                        {
                                            _storeName = firstStore1.Url;
                                            return result;
                                        }
                                    }
                                }
                                serialnumber = serialnumber.Substring(12);
                                sDate = nnDate.Value;
                                // A fixed culture is passed so the separator that the slash maps
                                // to does not depend on the server's current culture.
                                date = sDate.ToString("dd/MM/yyyy", new CultureInfo("nl-nl"));
                            }
                        }
                    }
                }
            }

            _debug.AppendLine("checking all urls like as main domain");
            // Stops at the first store whose cleaned URL hashes to the serial; with no match,
            // _storeName is left as the last non-blank store tried.
            foreach (var cs in stores)
            {
                if (!string.IsNullOrWhiteSpace(cs.Url))
                {
                    _debug.AppendLine($"url={cs.Url}");
                    _storeName = Clear(cs.Url);
                    _debug.AppendLine($"clean store url = {_storeName}, serialnumber:{serialnumber}, date:{date}");
                    if (Check(_storeName.ToCharArray(), serialnumber, date))
                    {
                        _debug.AppendLine("store hash and serial number are the same");
                        result = LicenseStatus.Registered;
                        _debug.AppendLine($"so, that= Registered");
                        break;
                    }
                    _debug.AppendLine("store hash and serial number are different");
                }
            }

            if (result != LicenseStatus.Registered)
            {
                _debug.AppendLine("checking current url like as main domain");
                var domain = EngineContext.Current.Resolve<Nop.Core.IWebHelper>().GetStoreHost(false);
                // Clear strips the scheme and stops at the first slash, so a port such as
                // localhost:5000 stays and CheckDomain's StartsWith("localhost") test still
                // matches.
                _storeName = Clear(domain);
                if (Check(_storeName.ToCharArray(), serialnumber, date))
                    result = LicenseStatus.Registered;
            }

            return result;
        }

        private string Clear(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";
            url = url.Trim().ToLower();
            if (url.StartsWith("/"))
                url = url.Substring(1);
            url = url.Replace("https://", "").Replace("http://", "");
            if (url.EndsWith("/"))
                url = url.Substring(0, url.Length - 1);
            if (url.StartsWith("www.")) url = url.Substring(4, url.Length - 4);
            if (url.StartsWith("www1.")) url = url.Substring(4, url.Length - 4);
            if (url.StartsWith("www2.")) url = url.Substring(4, url.Length - 4);
            if (url != "" && url.StartsWith("store.")) url = url.Substring(5, url.Length - 5);//exclude subdomain "store"
            if (url.StartsWith("default/")) url = url.Substring(8, url.Length - 8);
            if (url.Contains(".html")) url = url.Substring(0, url.IndexOf(".html"));
            if (url.Contains("/")) url = url.Substring(0, url.IndexOf("/"));
            if (url.Contains("/"))
            {
                int lastIndex = url.LastIndexOf('/');
                if (url.Substring(lastIndex + 1).Length == 2)
                    url = url.Substring(0, lastIndex);
                if (url.EndsWith("/"))
                    url = url.Substring(0, url.Length - 1);
            }
            if (string.IsNullOrEmpty(url))
                url = "";

            return url.Trim();
        }

        /// <summary>
        /// RegisterHash(domain) - make a hashvalue(integer) from the domain name
        /// </summary>
        /// <param name="s"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        private string RegisterHash(char[] s, char[] a)
        {
            // Builds one digit per character of s by XORing its code with the matching character
            // of a, or with 70 once a runs out, and keeping only the last decimal digit. For
            // example, 'a' (97) XOR 'b' (98) is 3, giving "3", and 'z' (122) XOR 70 is 60, giving
            // "0".
            StringBuilder sb = new StringBuilder();

            for (short index = 0; index < s.Length; index++)
            {
                string val;

                if (index < a.Length)
                    val = (s[index] ^ a[index]).ToString();
                else
                    val = (s[index] ^ 70).ToString();

                sb.Append(val.Last());
            }

            return sb.ToString();
        }

        /// <summary>
        /// xor функция, проверяет ключ к домену
        /// </summary>
        /// <param name="HashKey"></param>
        /// <param name="ValidateKey"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        private bool Check(char[] HashKey, string ValidateKey, string date)
        {
            // Accepts the key if it matches the hash made with either PluginLog.SystemName2 or
            // PluginLog.SystemName2All, each prefixed by the date text. The hash has one digit per
            // character of HashKey, so ValidateKey must have exactly that length to match.
            if (RegisterHash(HashKey, (date + PluginLog.SystemName2).ToCharArray()).Equals(ValidateKey, System.StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (RegisterHash(HashKey, (date + PluginLog.SystemName2All).ToCharArray()).Equals(ValidateKey, System.StringComparison.InvariantCultureIgnoreCase))
                return true;
            return false;
        }
        #endregion

        #region proof.json

        private void DeleteProofFile()
        {
            // Clears _errors first, which also discards errors recorded earlier in the same check.
            _errors.Clear();

            string path = ProofFilePath();

            try
            {
                if (_fileProvider.FileExists(path))
                    _fileProvider.DeleteFile(path);
            }
            catch (Exception e)
            {
                // A failed delete is only recorded, so the following load may read the same file
                // again.
                _errors.Add($"ошибка удаления файла: {path}  {e.Message}");
            }
        }

        private string ProofFilePath()
        {
            // One fixed path shared by every serial number and store.
            return _fileProvider.MapPath(PluginLog.Folder + _localProof);
        }
        /// <summary>
        /// Prefers the local file; a read or parse failure is recorded and falls through to
        /// downloading, and a successful download overwrites the file. A local file is returned
        /// without any check that it belongs to this serial; VerifyProofFile decides that.
        /// </summary>
        private async Task<ProofFile> LoadProofFileAsync(string serialnumber)
        {
            string path = ProofFilePath();
            _debug.AppendLine($"look for proof file: {path}");

            if (_fileProvider.FileExists(path))
            {
                _debug.AppendLine("proof file exists, trying to read");
                try
                {
                    string json = await _fileProvider.ReadAllTextAsync(path, Encoding.UTF8);
                    return JsonConvert.DeserializeObject<ProofFile>(json);
                }
                catch (Exception e)
                {
                    _debug.AppendLine($"failed to read proof file, message: {e.Message}");
                    _errors.Add($"ошибка чтения файла: {path}  {e.Message}");
                }
            }

            // Also reached after a failed read of an existing file, not only when the file is
            // absent.
            _debug.AppendLine("proof file not exist");

            try
            {
                HttpClient client = EngineContext.Current.Resolve<System.Net.Http.IHttpClientFactory>().CreateClient(Nop.Core.Http.NopHttpDefaults.DefaultHttpClient);
                client.Timeout = TimeSpan.FromSeconds(15);
                
                // StoreUrl is the store name left by CheckWithSerialNumberAsync, which for a
                // special-package serial is the raw first store URL.
                var payload = JsonConvert.SerializeObject(new ValidationRequest
                {
                    SerialNumber = serialnumber,
                    StoreUrl = _storeName,
                    ProductSysName = PluginLog.SystemName2
                });

                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                _debug.AppendLine($"url requested: {_licenseServer}license.aspx");
                _debug.AppendLine($"request params: {payload}");

                var response = await client.PostAsync(_licenseServer + "license.aspx", content);
                _debug.AppendLine($"response code: {response.IsSuccessStatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    _debug.AppendLine($"response failed with: {errorBody}");
                    // A non-JSON body makes this throw, and an empty one makes error null so the
                    // next line throws; either way the catch below records the message and returns
                    // null.
                    var error = JsonConvert.DeserializeObject<ValidationError>(errorBody);
                    _errors.Add($"HTTP {response.StatusCode}: {error.Error}");
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"response body: {body}");

                var validation = JsonConvert.DeserializeObject<ValidationResponse>(body);
                // A null parse result or Success false both count as an inactive license.
                if (validation?.Success != true)
                {
                    _debug.AppendLine("response from license.aspx with success=false, return licensce is not valid");
                    _errors.Add($"Лицензия не активна: {body}");
                    return null;
                }

                // Формируем ProofFile из ответа и сохраняем
                var proof = new ProofFile
                {
                    Signature = validation.Signature,
                    PublicKey = validation.PublicKey,
                    Timestamp = validation.Timestamp
                };

                string json = JsonConvert.SerializeObject(proof, Formatting.Indented);

                // The proof is written before it is verified, so a downloaded proof that later
                // fails verification stays on disk until a later check deletes it.
                await _fileProvider.WriteAllTextAsync(path, json, Encoding.UTF8);
                _debug.AppendLine($"proof file written to {json}");
                return proof;
            }
            catch (Exception ex)
            {
                _debug.AppendLine($"file download failed, message: {ex.Message}");
                _errors.Add($"ошибка загрузки файла: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the signed text as the serial number, a pipe and the timestamp in round-trip
        /// "O" format. It then checks that text against the Base64 signature with the PEM public
        /// key from the same file, using SHA-256 and PKCS#1 v1.5 padding. The "O" text depends on
        /// the deserialized DateTime's Kind, so the stored timestamp must parse back to the Kind
        /// that was signed. Any parse or import failure returns false and records the message.
        /// </summary>
        private bool VerifyProofFile(ProofFile proof, string serialnumber)
        {
            try
            {
                string data = serialnumber + "|" + proof.Timestamp.ToString("O", CultureInfo.InvariantCulture);

                using (RSA rsa = RSA.Create())
                {
                    // From PEM
                    rsa.ImportFromPem(proof.PublicKey.AsSpan());

                    byte[] sig = Convert.FromBase64String(proof.Signature);
                    byte[] bytes = Encoding.UTF8.GetBytes(data);

                    return rsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                _errors.Add($"ошибка верификации: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region проверка на пробный период
        private string Encrypt(DateTime start)
        {
            // XORs the tick count with _trialKey and Base64-encodes the eight bytes in the
            // machine's byte order; Decrypt reverses this, so both must run with the same byte
            // order.
            return Convert.ToBase64String(BitConverter.GetBytes(start.Ticks ^ _trialKey));
        }

        private DateTime? Decrypt(string cipher)
        {
            // Null or empty text gives null, as do bad Base64, fewer than eight bytes or ticks
            // outside DateTime's range; SetTrialPeriod treats each of these as a trial not yet
            // started.
            if (string.IsNullOrEmpty(cipher))
                return null;
            try
            {
                return new DateTime(BitConverter.ToInt64(Convert.FromBase64String(cipher), 0) ^ _trialKey);
            }
            catch
            {
                return null;
            }
        }

        private string GetTrialSettingKey()
        {
            // Replaces "zendatraPLicense." with "zendatra." in PluginLog.SystemName3; if that text
            // is absent, the trial setting and the serial setting share one name.
            return PluginLog.SystemName3.Replace("zendatraPLicense.", "zendatra.");
        }

        /// <summary>
        /// Starts the trial period if needed and checks whether it has expired
        /// </summary>
        /// <returns></returns>
        private async Task SetTrialPeriod()
        {
            // Starts the trial on first use by storing the encoded current UTC time, then sets
            // _trialPeriodEnd to start plus 30 days and marks TrialExpired once more than 30 days
            // have passed. It sets no other status, so the caller's status otherwise stands.
            string settingKey = GetTrialSettingKey();
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settingValue = await settingService.GetSettingByKeyAsync<string>(settingKey);
            DateTime? dateStart = Decrypt(settingValue);

            if (!dateStart.HasValue)
            {
                dateStart = DateTime.UtcNow;

                // StoreId 0 makes the setting apply to all stores, and clearing the cache lets the
                // next read see it.
                await settingService.InsertSettingAsync(new Nop.Core.Domain.Configuration.Setting
                {
                    Name = settingKey,
                    StoreId = 0,
                    Value = Encrypt(dateStart.Value)
                }, clearCache: true);
            }

            // For example, a trial started 30.5 days ago gives d = 30.5, which exceeds 30 and
            // means TrialExpired; exactly 30 days does not.
            double d = (DateTime.UtcNow - dateStart.Value).TotalDays;
            _trialPeriodEnd = dateStart.Value.AddDays(_daysOfUsePeriod);

            if (d > _daysOfUsePeriod)
            {
                _status = LicenseStatus.TrialExpired;
            }
        }
        /// <summary>
        /// Renew trial period
        /// </summary>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            // Sends the first store's cleaned URL and the current encoded trial start to
            // renewtrial.aspx. On success it stores any returned encoded start and clears this
            // instance's status and the static cache, so the next GetLicenseStatusAsync runs a
            // fresh check. It does not take _checkLock and leaves this instance's _storeName and
            // _trialPeriodEnd unchanged.
            _debug = new StringBuilder();
            _errors.Clear();

            try
            {
                // An empty store list or a null URL gives an empty store name here.
                string storeRaw = (await EngineContext.Current.Resolve<IStoreService>().GetAllStoresAsync())
                    .FirstOrDefault()?.Url ?? "";
                string storeName = Clear(storeRaw);

                _debug.AppendLine($"<RenewTrialPeriodAsync> store={storeName}");

                var settingService = EngineContext.Current.Resolve<ISettingService>();
                string settingKey = GetTrialSettingKey();
                string encoded = await settingService.GetSettingByKeyAsync<string>(settingKey);

                _debug.AppendLine($"<RenewTrialPeriodAsync> settingKey={settingKey}, encoded={encoded}");

                var client = EngineContext.Current.Resolve<IHttpClientFactory>().CreateClient(Nop.Core.Http.NopHttpDefaults.DefaultHttpClient);
                client.Timeout = TimeSpan.FromSeconds(15);

                var payload = JsonConvert.SerializeObject(new RenewTrialRequest
                {
                    ProductSysName = PluginLog.SystemName2,
                    StoreUrl = storeName,
                    TrialStartEncoded = encoded ?? ""
                });

                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                _debug.AppendLine($"<RenewTrialPeriodAsync> POST {_licenseServer}renewtrial.aspx");
                _debug.AppendLine($"<RenewTrialPeriodAsync> payload={payload}");

                var response = await client.PostAsync(_licenseServer + "renewtrial.aspx", content);
                _debug.AppendLine($"<RenewTrialPeriodAsync> HTTP success={response.IsSuccessStatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    var errBody = await response.Content.ReadAsStringAsync();
                    _debug.AppendLine($"<RenewTrialPeriodAsync> error body: {errBody}");
                    // Here a null parse is tolerated through err?.Error, while a non-JSON body
                    // still throws into the catch below.
                    var err = JsonConvert.DeserializeObject<RenewTrialResponse>(errBody);
                    _errors.Add($"Сервер вернул ошибку: {response.StatusCode}/{err?.Error}");
                    return false;
                }

                var body = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"<RenewTrialPeriodAsync> response body: {body}");

                var renew = JsonConvert.DeserializeObject<RenewTrialResponse>(body);
                if (renew?.Success != true)
                {
                    _debug.AppendLine("<RenewTrialPeriodAsync> server returns err");
                    _errors.Add($"Сервер вернул ошибку: {renew?.Error ?? body}");
                    return false;
                }

                // An empty TrialStartEncoded still counts as success; the setting is left
                // unchanged but the caches are still cleared.
                if (!string.IsNullOrEmpty(renew.TrialStartEncoded))
                {
                    var existing = await settingService.GetSettingAsync(settingKey);
                    if (existing != null)
                    {
                        // An existing setting is updated in place rather than inserted again, so
                        // the key keeps a single stored value.
                        existing.Value = renew.TrialStartEncoded;
                        await settingService.UpdateSettingAsync(existing, clearCache: true);
                        _debug.AppendLine($"<RenewTrialPeriodAsync> setting updated to new value");
                    }
                    else
                    {

                        await settingService.InsertSettingAsync(new Nop.Core.Domain.Configuration.Setting
                        {
                            Name = settingKey,
                            StoreId = 0,
                            Value = renew.TrialStartEncoded
                        }, clearCache: true);
                        _debug.AppendLine($"<RenewTrialPeriodAsync> setting created with new value");
                    }
                }

                _status = null;
                _cachedStatus = null;
                _cachedStore = null;
                _cachedTrialEnd = null;

                _debug.AppendLine($"<RenewTrialPeriodAsync> success");
                return true;
            }
            catch (Exception ex)
            {
                _errors.Add($"Сервер вернул ошибку: {ex.Message}");
                _debug.AppendLine($"<RenewTrialPeriodAsync> catch exception: {ex.Message}");
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Maps the status from GetLicenseStatusAsync, which runs a check if nothing is cached, to
        /// a message. Registered gives an empty string, Expired and Unregistered use localized
        /// resources, the other known statuses get fixed English text, and any other value gets a
        /// generic text.
        /// </summary>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            LicenseStatus status = await GetLicenseStatusAsync();

            if (status == LicenseStatus.Registered)
                return "";

            var localization = EngineContext.Current.Resolve<ILocalizationService>();
            if (status == LicenseStatus.Expired)
                return await localization.GetResourceAsync("Plugins.MelveVo.PaymentZero.LicenseExpired");

            if (status == LicenseStatus.Unregistered)
                return await localization.GetResourceAsync("Plugins.MelveVo.PaymentZero.Unregistered");

            if (status == LicenseStatus.TrialExpired)
                return "The payment plugin is no longer active. To re-enable the payment plugin, please contact plugin support.";

            if (status == LicenseStatus.BadSerialNumber)
                return "The serial number is not valid. Please check the format of your serial number. This plugin may have been tampered with or defective";

            if (status == LicenseStatus.BadProof)
                return "License file signature mismatch or missing.";

            if (status == LicenseStatus.Development)
                return "Development mode (localhost)";

            if (status == LicenseStatus.ContactToSupport)
                return "Please contact plugin support";

            return "Unknown licensing issue.";
        }

        public async Task WriteToLogAsync()
        {
            var logger = EngineContext.Current.Resolve<ILogger>();
            // A warning is written on every call, even when the status is Registered and the
            // message is empty.
            await logger.WarningAsync(await GetMessageAboutLicenceAsync());
        }
        #region Поля

        /// <summary>
        /// Created once in the constructor and only cleared afterwards, so GetErrors always hands
        /// out the same list object.
        /// </summary>
        IList<string> _errors;//ошибки, сохранение в лог
        StringBuilder _debug;//отладочная информация
        /// <summary>
        /// Null means this instance has no result yet; RenewTrialPeriodAsync resets it to null to
        /// force a new check.
        /// </summary>
        LicenseStatus? _status;
        /// <summary>
        /// Stays null until a check or the static cache fills it; GetStoreUrlAsync treats null and
        /// blank alike.
        /// </summary>
        string _storeName;

        readonly Nop.Core.Infrastructure.INopFileProvider _fileProvider;

        /// <summary>
        /// Base address to which license.aspx and renewtrial.aspx are appended directly, so it must
        /// end with a slash.
        /// </summary>
        readonly string _licenseServer = "https://license-server.example/";
        readonly string _localProof = "proof.json";

        /// <summary>
        /// Shared by Encrypt and Decrypt; changing it makes every stored trial start undecodable,
        /// which SetTrialPeriod treats as a new trial.
        /// </summary>
        const long _trialKey = 5726579554595806591L;//ключ шифрования пробного периода
        /// <summary>
        /// Trial length in days, used for both the end date and the expiry test.
        /// </summary>
        const int _daysOfUsePeriod = 30;

        /// <summary>
        /// Null until SetTrialPeriod runs; a Registered or Development result leaves it null, so
        /// GetTrialPeriodEnd returns an empty string.
        /// </summary>
        DateTime? _trialPeriodEnd;
        #endregion
    }
}
