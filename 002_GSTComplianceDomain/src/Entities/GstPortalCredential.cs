using System;
using GSTCompliance.Domain.Entities.Base;

namespace GSTCompliance.Domain.Entities
{
    /// <summary>
    /// Per-company encrypted GST portal credential. Stores the GSTIN + username + password (encrypted
    /// through IDataProtectionProvider) so the Playwright portal sync can replay them without operator
    /// prompts. The encrypted column is base64 of the ciphertext — never returned to the client.
    /// </summary>
    public class GstPortalCredential : AuditableEntity
    {
        /// <summary>
        /// The Company navigation is nullable here, unlike the required Company on most other
        /// entities in this model.
        /// </summary>
        public Guid CompanyId { get; set; }
        public virtual Company? Company { get; set; }

        /// <summary>GSTIN of the portal account. Snapshotted from Company at creation time.</summary>
        public string Gstin { get; set; } = string.Empty;

        /// <summary>GST portal username — typically the GSTIN or a registered email.</summary>
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// Encrypted (data-protected) password ciphertext, base64-encoded.
        /// Never serialised back to the client, never logged, never lands in test fixtures.
        /// </summary>
        public string EncryptedPassword { get; set; } = string.Empty;

        /// <summary>
        /// A new credential starts active. ActivatedAt and DeactivatedAt are separate nullable
        /// stamps, so IsActive alone is the flag to check.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime? ActivatedAt { get; set; }
        public DateTime? DeactivatedAt { get; set; }
        public DateTime? LastTestedAt { get; set; }
        /// <summary>
        /// LastTestSucceeded is null until the first connection test, which tells "never tested"
        /// apart from "failed".
        /// </summary>
        public bool? LastTestSucceeded { get; set; }
        public string? LastTestMessage { get; set; }
    }
}
