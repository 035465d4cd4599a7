using System;

namespace GSTCompliance.Domain.Entities.Base
{
    /// <summary>
    /// Extended base entity with delete tracking for soft delete implementation
    /// </summary>
    public abstract class AuditableEntity : BaseEntity
    {
        /// <summary>
        /// DeletedDate and DeletedBy are set only on soft delete. IsDeleted lives on BaseEntity.
        /// </summary>
        public DateTime? DeletedDate { get; set; }
        public string? DeletedBy { get; set; }
    }
}
