/*
 * Exercises the persistence layer through the DI container, resolving `IUnitOfWork` and
 * `ISalesRepository` from fresh scopes. The first test shows that a rollback discards rows already
 * saved inside the transaction, while a commit keeps them. The second seeds invoices across two
 * companies, a year and no year, and two statuses. It then checks that search keeps to one company
 * and narrows by year, trimmed case-insensitive text and status.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>The unit of work and the sales repository that every register and reconciliation job writes through.</summary>
public class PersistenceTests
{
    [Fact]
    public async Task Unit_of_work_commit_keeps_and_rollback_drops()
    {
        var (companyId, _) = TestHost.SeedCompany();
        // Each call opens its own scope, so every transaction runs on a separate unit of work.
        async Task<Guid> AddCustomerInTransaction(bool commit)
        {
            using var scope = TestHost.Services.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var customer = new Customer { Id = Guid.NewGuid(), CompanyId = companyId, CustomerName = commit ? "Kept" : "Dropped" };
            // The transaction must begin before the add and save so that both fall inside it.
            await unitOfWork.BeginTransactionAsync();
            await scope.ServiceProvider.GetRequiredService<ISalesRepository>().AddCustomerAsync(customer);
            // Saving writes the row within the open transaction, so only the rollback that follows
            // can remove it.
            await unitOfWork.SaveChangesAsync();
            if (commit) await unitOfWork.CommitTransactionAsync(); else await unitOfWork.RollbackTransactionAsync();
            return customer.Id;
        }

        var kept = await AddCustomerInTransaction(commit: true);
        var dropped = await AddCustomerInTransaction(commit: false);

        // A new scope reads from the database, so entities tracked by the earlier scopes cannot
        // mask the result.
        using var check = TestHost.Services.CreateScope();
        var sales = check.ServiceProvider.GetRequiredService<ISalesRepository>();
        Assert.NotNull(await sales.GetCustomerAsync(kept));
        Assert.Null(await sales.GetCustomerAsync(dropped));
    }

    [Fact]
    public async Task Sales_search_filters_by_year_text_and_status_within_one_company()
    {
        var (companyId, yearId) = TestHost.SeedCompany();
        // A second company with its own GSTIN checks that searches never cross company boundaries.
        var (otherCompany, _) = TestHost.SeedCompany("29AAGCB7383J1Z4");
        using (var scope = TestHost.Services.CreateScope())
        {
            var sales = scope.ServiceProvider.GetRequiredService<ISalesRepository>();
            var customer = new Customer { Id = Guid.NewGuid(), CompanyId = companyId, CustomerName = "Acme", GSTIN = "29AAGCB7383J1Z4" };
            await sales.AddCustomerAsync(customer);
            SalesInvoice Invoice(Guid company, Guid? year, string number, SalesInvoiceStatus status) => new()
            {
                Id = Guid.NewGuid(), CompanyId = company, FinancialYearId = year, CustomerId = customer.Id, InvoiceNumber = number,
                InvoiceDate = new DateTime(2025, 6, 1), CustomerGSTIN = customer.GSTIN!, CustomerName = customer.CustomerName, Status = status
            };
            await sales.AddInvoiceAsync(Invoice(companyId, yearId, "S-100", SalesInvoiceStatus.Imported));
            await sales.AddInvoiceAsync(Invoice(companyId, yearId, "S-200", SalesInvoiceStatus.Duplicate));
            await sales.AddInvoiceAsync(Invoice(companyId, null, "S-300", SalesInvoiceStatus.Imported));
            // This invoice reuses the number "S-100" under the other company, so text search must
            // still return a single match.
            await sales.AddInvoiceAsync(Invoice(otherCompany, null, "S-100", SalesInvoiceStatus.Imported));
            // One save writes the customer and all four invoices. No transaction is opened here.
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        using var check = TestHost.Services.CreateScope();
        var repository = check.ServiceProvider.GetRequiredService<ISalesRepository>();
        // Three invoices belong to this company, and the other company's invoice is excluded.
        Assert.Equal(3, (await repository.SearchInvoicesAsync(companyId)).Count);
        // The year filter drops S-300, whose year is null.
        Assert.Equal(2, (await repository.SearchInvoicesAsync(companyId, yearId)).Count);
        // The leading space and lower case still match "S-100" only, so the text is trimmed and
        // compared without regard to case.
        Assert.Equal(["S-100"], (await repository.SearchInvoicesAsync(companyId, searchText: " s-1")).Select(x => x.InvoiceNumber));
        Assert.Equal(["S-200"], (await repository.SearchInvoicesAsync(companyId, status: SalesInvoiceStatus.Duplicate)).Select(x => x.InvoiceNumber));
    }
}
