using System;
using Obvirio.Telvivex.Util;
using System.Linq;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.Schema;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Tracks serializable configuration across an entire source
    /// </summary>
    internal class SourceSchemaManager
    {
        // Configured source ID
        private readonly Int64 sourceId;

        // Instance log source
        private ILogger Log = LogManager.Create(typeof(SourceSchemaManager));

        /// <summary>
        /// Storage object for overarching source settings such as schema for Sharepoint sources.
        /// </summary>
        /// <param name="sourceId">ID of the source</param>
        public SourceSchemaManager(Int64 sourceId)
        {
            // Source IDs must be positive; zero or a negative value is rejected so every row
            // lookup below is keyed on a real source.
            if (sourceId <= 0)
            {
                throw new ArgumentException("Invalid source ID", "sourceId");
            }
            
            this.sourceId = sourceId;
        }

        public void SetSchema(IAtomicTx atx, RemoteSchema schema)
        {
            if (schema == null)
            {
                throw new ArgumentNullException("schema");
            }
            
            DA.SourceSchema sourceSchema = atx.Oh.Ensure( new DA.SourceSchema() { SourceId = sourceId } );
            sourceSchema.Schema = XmlUtil.SerializeAsBlob( schema, Util.XmlUtil.SerializeFlags.Deflate );
            // Storing a schema clears only the update-required bit; any other status bits are left
            // as they were.
            sourceSchema.Status &= ~DA.SourceSchema.SchemaStatus.UpdateRequired;
            atx.Oh.Update( sourceSchema );
            atx.MustCommit();
            
        }

        /// <summary>
        /// Gets the cached schema for the source.
        /// </summary>
        /// <returns>Schema for source</returns>
        /// <remarks>If schema document hasn't been loaded, it will be loaded.</remarks>
        public RemoteSchema GetSchema( IAtomicTx atx )
        {
            // Passes false, so a missing or unreadable schema yields a default that is returned
            // but not stored.
            return EnsureSchema( atx, false );
        }

        /// <summary>
        /// Gets the cached schema for the source.
        /// </summary>
        /// <returns>Schema for source</returns>
        /// <remarks>If schema document hasn't been loaded, it will be loaded.</remarks>
        public RemoteSchema EnsureSchema( IAtomicTx atx, bool createIfNeeded )
        {
            DA.SourceSchema sourceSchema = atx.Oh.Find( new DA.SourceSchema() { SourceId = sourceId } ).SingleOrDefault();
            // With no row at all, a default is returned and nothing is stored, even when
            // createIfNeeded is true.
            if ( sourceSchema == null )
            {
                Log.Warning( "Could not load schema (missing), creating default" );
                return new RemoteSchema();
            }
            else
            {
                RemoteSchema schema = null;
                try
                {
                    // Deserialize only if previously serialized
                    if ( sourceSchema.Schema != null )
                    {
                        schema = XmlUtil.DeserializeBlob<RemoteSchema>( sourceSchema.Schema );
                    }
                }
                catch ( Exception ex )
                {
                    // A blob that fails to deserialize is logged and treated like a missing one,
                    // falling through to the default below.
                    Log.Warning( "Failed to load existing schema", ex );
                }

                // A schema without ItemSchemas is treated as unusable as well.
                if ( schema == null || schema.ItemSchemas == null )
                {
                    Log.Warning( "Could not load schema: creating default" );
                    RemoteSchema defaultSchema = new RemoteSchema();
                    if ( createIfNeeded )
                    {
                        // Only with createIfNeeded is the default written back, which also clears
                        // the update-required bit.
                        SetSchema( atx, defaultSchema );
                    }
                    return defaultSchema;
                }
                else
                {
                    return schema;
                }
            }
        }

        /// <summary>
        /// Determine if the schema needs updated
        /// </summary>
        /// <param name="atx">Transaction for source</param>
        /// <returns>True if the schema needs an update</returns>
        public bool IsSchemaUpdateRequired( IAtomicTx atx )
        {
            DA.SourceSchema sourceSchema = atx.Oh.Ensure( new DA.SourceSchema() { SourceId = sourceId } );
            // Status is a bit set; only the UpdateRequired bit is tested.
            return ( sourceSchema.Status & DA.SourceSchema.SchemaStatus.UpdateRequired ) != 0;
        }

        public void MarkSchemaUpdateRequired( IAtomicTx atx, bool required )
        {
            DA.SourceSchema sourceSchema = atx.Oh.Ensure( new DA.SourceSchema() { SourceId = sourceId } );
            if ( required )
            {
                sourceSchema.Status |= DA.SourceSchema.SchemaStatus.UpdateRequired;
            }
            else
            {
                sourceSchema.Status &= ~DA.SourceSchema.SchemaStatus.UpdateRequired;
            }

            // Unlike SetSchema, this does not call MustCommit; committing is left to the caller's
            // transaction.
            atx.Oh.Update( sourceSchema );
        }

    }
}
