/*
 * Describes a license by id, name, risk levels and usage terms, with equality and hashing based on
 * Id alone. Equals also requires the exact same runtime type, so a subclass instance never equals
 * a base instance with the same Id. The virtual properties let subclasses override them.
 */
namespace Peldera.SourceResolver
{
    public class SoftwareLicense
    {
        public virtual LicenseType Id { get; set; }
        public virtual string Name { get; set; }
        public virtual LicenseRiskType RiskLevel { get; set; }
        public virtual int CopyrightRiskLevel { get; set; }
        public virtual int PatentRiskLevel { get; set; }
        public virtual LicenseCopyleftType CopyleftType { get; set; }
        public virtual LicenseLinkingType LinkingType { get; set; }
        public virtual LicenseRoyaltyType RoyaltyType { get; set; }
        public virtual string LicenseUrl { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The type check comes before the cast, so the cast cannot fail.
            return obj.GetType() == GetType() && Equals((SoftwareLicense)obj);
        }

        public override int GetHashCode()
        {
            // Uses Id cast to int, so licenses that are equal by Id always share a hash.
            return (int)Id;
        }

        protected bool Equals(SoftwareLicense other)
        {
            return Id == other.Id;
        }
    }
}
