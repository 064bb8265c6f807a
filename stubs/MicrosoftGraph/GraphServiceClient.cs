// Stand-in for the Microsoft Graph client (Microsoft.Graph 4.x), which can't be used here: it
// needs Microsoft.Graph.Core 2.x, which no registry here serves. Only what the service's Graph
// audit log monitors call: GraphServiceClient over an authentication provider, the audit log
// (directory audits, sign-ins) and risk detection requests with Filter, OrderBy and GetAsync, and
// the pages and records they return. Microsoft Graph is an outside cloud service that can't be
// reached here: GetAsync always fails with ServiceException, so the monitors run to the client
// call and report that error.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>Authenticates the requests of a GraphServiceClient.</summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>The client of Microsoft Graph; its requests fail, as Graph can't be reached.</summary>
    public class GraphServiceClient
    {
        public const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0";

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
            : this(DefaultBaseUrl, authenticationProvider)
        {
        }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl;
            AuthenticationProvider = authenticationProvider;
            AuditLogs = new AuditLogRootRequestBuilder(this);
            RiskDetections = new CollectionRequestBuilder<IGraphServiceRiskDetectionsCollectionPage, GraphServiceRiskDetectionsCollectionPage, RiskDetection>(this, "riskDetections");
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public AuditLogRootRequestBuilder AuditLogs { get; }
        public CollectionRequestBuilder<IGraphServiceRiskDetectionsCollectionPage, GraphServiceRiskDetectionsCollectionPage, RiskDetection> RiskDetections { get; }
    }

    /// <summary>The auditLogs segment: directory audits and sign-ins.</summary>
    public class AuditLogRootRequestBuilder
    {
        public AuditLogRootRequestBuilder(GraphServiceClient client)
        {
            DirectoryAudits = new CollectionRequestBuilder<IAuditLogRootDirectoryAuditsCollectionPage, AuditLogRootDirectoryAuditsCollectionPage, DirectoryAudit>(client, "auditLogs/directoryAudits");
            SignIns = new CollectionRequestBuilder<IAuditLogRootSignInsCollectionPage, AuditLogRootSignInsCollectionPage, SignIn>(client, "auditLogs/signIns");
        }

        public CollectionRequestBuilder<IAuditLogRootDirectoryAuditsCollectionPage, AuditLogRootDirectoryAuditsCollectionPage, DirectoryAudit> DirectoryAudits { get; }
        public CollectionRequestBuilder<IAuditLogRootSignInsCollectionPage, AuditLogRootSignInsCollectionPage, SignIn> SignIns { get; }
    }

    /// <summary>Builds the request of a collection.</summary>
    public class CollectionRequestBuilder<IP, P, T>
        where P : CollectionPage<T>, IP, new()
    {
        private readonly GraphServiceClient client;

        public CollectionRequestBuilder(GraphServiceClient client, string segment)
        {
            this.client = client;
            RequestUrl = client.BaseUrl + "/" + segment;
        }

        public string RequestUrl { get; }

        public CollectionRequest<IP, P, T> Request()
        {
            return new CollectionRequest<IP, P, T>(client, RequestUrl);
        }
    }

    /// <summary>A request of a collection, with its $filter and $orderby.</summary>
    public class CollectionRequest<IP, P, T>
        where P : CollectionPage<T>, IP, new()
    {
        private readonly GraphServiceClient client;

        public CollectionRequest(GraphServiceClient client, string requestUrl)
        {
            this.client = client;
            RequestUrl = requestUrl;
        }

        public string RequestUrl { get; }
        public string FilterText { get; private set; }
        public string OrderByText { get; private set; }

        public CollectionRequest<IP, P, T> Filter(string value)
        {
            FilterText = value;
            return this;
        }

        public CollectionRequest<IP, P, T> OrderBy(string value)
        {
            OrderByText = value;
            return this;
        }

        /// <summary>Fails: Microsoft Graph can't be reached here.</summary>
        public Task<IP> GetAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new ServiceException(new Error { Code = "serviceNotAvailable", Message = "Microsoft Graph can't be reached: " + RequestUrl });
        }
    }

    /// <summary>A page of a collection.</summary>
    public class CollectionPage<T> : List<T>
    {
        public IList<T> CurrentPage => this;
    }

    public interface IAuditLogRootDirectoryAuditsCollectionPage : IList<DirectoryAudit> { }
    public class AuditLogRootDirectoryAuditsCollectionPage : CollectionPage<DirectoryAudit>, IAuditLogRootDirectoryAuditsCollectionPage { }

    public interface IAuditLogRootSignInsCollectionPage : IList<SignIn> { }
    public class AuditLogRootSignInsCollectionPage : CollectionPage<SignIn>, IAuditLogRootSignInsCollectionPage { }

    public interface IGraphServiceRiskDetectionsCollectionPage : IList<RiskDetection> { }
    public class GraphServiceRiskDetectionsCollectionPage : CollectionPage<RiskDetection>, IGraphServiceRiskDetectionsCollectionPage { }

    /// <summary>The error of a failed request.</summary>
    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"Code: {Code}\r\nMessage: {Message}";
        }
    }

    /// <summary>A failed Graph request.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error?.ToString(), innerException)
        {
            Error = error;
        }

        public Error Error { get; }
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.ServiceUnavailable;
    }
}
