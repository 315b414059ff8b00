// Stand-in for nopCommerce 4.70 (Nop.Core, Nop.Data): the core types that the plugin names, with plain in-memory implementations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetStoreHost(bool useSsl);
        string GetCurrentRequestProtocol();
        bool IsPostBeingDone { get; set; }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Language> GetWorkingLanguageAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>Web helper: the store location and protocol of the current request</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public bool IsPostBeingDone
        {
            get => _httpContextAccessor.HttpContext?.Items["nop.IsPOSTBeingDone"] as bool? ?? false;
            set { if (_httpContextAccessor.HttpContext != null) _httpContextAccessor.HttpContext.Items["nop.IsPOSTBeingDone"] = value; }
        }

        public string GetCurrentRequestProtocol() => _httpContextAccessor.HttpContext?.Request.Scheme ?? "http";

        public string GetStoreHost(bool useSsl)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return "";
            // With useSsl false the request's own scheme is kept here, where nopCommerce builds
            // the host with http.
            return $"{(useSsl ? "https" : request.Scheme)}://{request.Host}/";
        }

        /// <summary>
        /// A null useSsl counts as false here rather than as whether the connection is secured, and
        /// a path base is appended without a trailing slash ("/shop" gives "…://host/shop"), while
        /// nopCommerce ends the store location with a slash.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null) => GetStoreHost(useSsl ?? false) + (_httpContextAccessor.HttpContext?.Request.PathBase.Value ?? "").TrimStart('/');
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class that is loaded from the setting rows</summary>
    public interface ISettings { }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value) => session.SetString(key, JsonSerializer.Serialize(value));

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            return value == null ? default : JsonSerializer.Deserialize<T>(value);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Gives access to the services: those of the current request when there is one, else the host's</summary>
    public class EngineContext
    {
        public static EngineContext Current { get; } = new();

        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var services = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;
            return services.GetRequiredService(type);
        }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task<string> ReadAllTextAsync(string path, Encoding encoding);
        Task WriteAllTextAsync(string path, string contents, Encoding encoding);
    }

    /// <summary>File provider on a real folder: MapPath("~/x") is that folder's x</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string root) => _root = root;

        public string MapPath(string path) => Path.Combine(_root, path.TrimStart('~').TrimStart('/', '\\'));

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true) =>
            Directory.Exists(directoryPath)
                ? Directory.EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
                : Enumerable.Empty<string>();

        public bool FileExists(string filePath) => File.Exists(filePath);
        public long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;
        public void DeleteFile(string filePath) => File.Delete(filePath);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
        public Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(path, encoding);
        public Task WriteAllTextAsync(string path, string contents, Encoding encoding) => File.WriteAllTextAsync(path, contents, encoding);
    }
}

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : Nop.Core.BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>An in-memory table: entities get the next identifier when inserted</summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : Nop.Core.BaseEntity
    {
        private readonly List<TEntity> _rows = new();
        private int _lastId;

        /// <summary>
        /// Returns a copy of the row list taken when it is read, so a query sees no later inserts
        /// or deletes, unlike nopCommerce's table, which queries the database.
        /// </summary>
        public IQueryable<TEntity> Table { get { lock (_rows) return _rows.ToList().AsQueryable(); } }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_rows) return Task.FromResult(_rows.FirstOrDefault(r => r.Id == id));
        }

        public Task InsertAsync(TEntity entity, bool publishEvent = true) => InsertAsync(new[] { entity }, publishEvent);

        /// <summary>
        /// publishEvent is ignored for inserts, updates and deletes in this stub, while
        /// nopCommerce's repository publishes an entity event when it is true.
        /// </summary>
        public Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            lock (_rows)
                foreach (var entity in entities)
                {
                    entity.Id = ++_lastId;
                    _rows.Add(entity);
                }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity, bool publishEvent = true) => UpdateAsync(new[] { entity }, publishEvent);

        public Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            lock (_rows)
                foreach (var entity in entities)
                {
                    var index = _rows.FindIndex(r => r.Id == entity.Id);
                    if (index >= 0)
                        _rows[index] = entity;
                }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            lock (_rows) _rows.RemoveAll(r => r.Id == entity.Id);
            return Task.CompletedTask;
        }
    }
}
