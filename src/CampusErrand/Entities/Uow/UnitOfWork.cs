namespace CampusErrand.Entities.Uow;

public interface IUnitOfWork;

/// <summary>
/// The request's unit of work, registered per request; no line calls a member of it.
/// </summary>
public class UnitOfWork : IUnitOfWork;
