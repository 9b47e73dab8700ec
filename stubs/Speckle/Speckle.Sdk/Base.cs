// Stand-in for Speckle.Sdk (Speckle.Sdk.Models.Base): the root of every Speckle object, with its
// application id and a speckle_type that derived objects override.
namespace Speckle.Sdk.Models
{
    public class Base : DynamicBase
    {
        public string applicationId { get; set; }

        /// <summary>The object's type name as receivers read it; here the CLR type's full name.</summary>
        public virtual string speckle_type => GetType().FullName;
    }
}
