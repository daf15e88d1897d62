/*
 * Stand-in for the platform's catalog and inventory system, a host that is not on these machines.
 * A site is known when the configuration store stand-in (ADMIN_STORE) holds it; an inventory import
 * reads the whole file as XML on a background thread and reports what the XML reader found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using CommerceServer.Core.Configuration;

namespace CommerceServer.Core
{
    /// <summary>
    /// In this stub, CatalogContext.Create only checks that the site is in the store and, under
    /// FullCheck, that the policy file loads as XML, and it throws if either check fails. ImportXml
    /// ignores its options and reads the file on a new thread. Status stays InProgress and Errors
    /// stays empty until Refresh is called after that thread has stored its list.
    /// </summary>
    public enum AuthorizationMode
    {
        NoAuthorization,
        FullCheck
    }
}

namespace CommerceServer.Core.Catalog
{
    public enum ImportMode
    {
        Full
    }

    public enum TransactionMode
    {
        TransactionalForCatalog
    }

    public enum ImportOperation
    {
        Import
    }

    public enum CatalogOperationsStatus
    {
        InProgress,
        Completed,
        Failed
    }

    public class CatalogSiteAgent
    {
        public string SiteName { get; set; }
        public bool IgnoreInventorySystem { get; set; }
        public string AuthorizationPolicyPath { get; set; }
        public AuthorizationMode AuthorizationMode { get; set; }
    }

    public class CatalogContext
    {
        public Inventory.InventoryContext InventoryContext { get; private set; }

        public static CatalogContext Create(CatalogSiteAgent agent)
        {
            new SiteConfigReadOnly().Initialize(agent.SiteName);
            if (agent.AuthorizationMode == AuthorizationMode.FullCheck)
                new XmlDocument().Load(agent.AuthorizationPolicyPath);
            CatalogContext context = new CatalogContext();
            if (!agent.IgnoreInventorySystem)
                context.InventoryContext = new Inventory.InventoryContext();
            return context;
        }
    }

    public class CatalogError
    {
        public int LineNumber { get; set; }
        public string Message { get; set; }
    }

    public class ImportProgress
    {
        // The import's errors once it has ended; null while it runs.
        volatile List<CatalogError> finished;

        internal ImportProgress(Action<List<CatalogError>> import)
        {
            Status = CatalogOperationsStatus.InProgress;
            Errors = new List<CatalogError>();
            new Thread(() =>
            {
                List<CatalogError> errors = new List<CatalogError>();
                import(errors);
                finished = errors;
            }).Start();
        }

        public CatalogOperationsStatus Status { get; private set; }

        public List<CatalogError> Errors { get; private set; }

        public void Refresh()
        {
            List<CatalogError> errors = finished;
            if (errors != null)
            {
                Errors = errors;
                Status = errors.Count == 0 ? CatalogOperationsStatus.Completed : CatalogOperationsStatus.Failed;
            }
        }
    }
}

namespace CommerceServer.Core.Inventory
{
    using CommerceServer.Core.Catalog;

    public class InventoryImportOptions
    {
        public ImportMode Mode { get; set; }
        public TransactionMode TransactionMode { get; set; }
        public ImportOperation Operation { get; set; }
        public int ErrorThreshold { get; set; }
        public bool ImportSchemaChanges { get; set; }
        public bool ExportReady { get; set; }
    }

    public class InventoryContext
    {
        public ImportProgress ImportXml(InventoryImportOptions options, string path)
        {
            return new ImportProgress(errors =>
            {
                try
                {
                    new XmlDocument().Load(path);
                }
                catch (Exception e)
                {
                    XmlException xmlError = e as XmlException;
                    errors.Add(new CatalogError { LineNumber = xmlError == null ? 0 : xmlError.LineNumber, Message = e.Message });
                }
            });
        }
    }
}
