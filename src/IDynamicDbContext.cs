/*
 * Exposes a context's Entity Framework Core database facade and lets callers dispose it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Substantive.Extensions.EntityFrameworkCore
{
    public interface IDynamicDbContext: IDisposable
    {
        DatabaseFacade Database { get; }
    }
}
