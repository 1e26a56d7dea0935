// Stand-in for the framework's current-user service: the signed-in user's identity, which the
// host fills in. It holds only the members that the components read.
using System;

namespace Volo.Abp.Users;

public interface ICurrentUser
{
    Guid? Id { get; }

    string? UserName { get; }

    string? Name { get; }

    string? SurName { get; }

    string? Email { get; }
}

public class CurrentUser : ICurrentUser
{
    public Guid? Id { get; set; }

    public string? UserName { get; set; }

    public string? Name { get; set; }

    public string? SurName { get; set; }

    public string? Email { get; set; }
}
