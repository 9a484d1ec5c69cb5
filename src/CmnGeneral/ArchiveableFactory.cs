/*
 * Declares the contract for objects serialized through an Archive, and for factories, themselves
 * archiveable, that create empty objects and empty factories.
 */
namespace CmnGeneral
{
    #region IArchiveable

    public interface IArchiveable
    {
        void Serialize(Archive ar);
    }

    #endregion

    #region IArchiveableFactory

    /// <summary>
    /// Creates IArchiveable objects
    /// </summary>
    public interface IArchiveableFactory<TBase> : IArchiveable where TBase : IArchiveable
    {
        TBase CreateEmptyObject();
        IArchiveableFactory<TBase> CreateEmptyFactory();
    }

    #endregion
}
