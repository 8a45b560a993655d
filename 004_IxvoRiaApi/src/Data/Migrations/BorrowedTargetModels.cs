using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Data.Migrations
{
    // SQLite rebuilds a table to alter a column or add a foreign key, and a rebuild needs the
    // migration's target model. These migrations have no designer of their own, so each borrows
    // the model of the next migration that has one; the rebuilt tables are the same in both.

    public partial class ReplaceDuoWithOscChannelFamily
    {
        internal void BuildTargetModelInto(ModelBuilder modelBuilder) => BuildTargetModel(modelBuilder);
    }

    public partial class AddCameraRotationTracking
    {
        internal void BuildTargetModelInto(ModelBuilder modelBuilder) => BuildTargetModel(modelBuilder);
    }

    public partial class BridgeSchemaToOscChannelFamily
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
            => new ReplaceDuoWithOscChannelFamily().BuildTargetModelInto(modelBuilder);
    }

    public partial class AddImagingProjects
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
            => new AddCameraRotationTracking().BuildTargetModelInto(modelBuilder);
    }

    public partial class AddProjectAcquisitionWorkflow
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
            => new AddCameraRotationTracking().BuildTargetModelInto(modelBuilder);
    }

    public partial class AddSequenceWatchers
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
            => new AddCameraRotationTracking().BuildTargetModelInto(modelBuilder);
    }
}
