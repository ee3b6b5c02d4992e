// Stand-in for Volo.Abp.Ddd.Application.Contracts (not served here): the module, the application
// service interfaces and the DTO base classes that the contract parts use.
using Volo.Abp.Modularity;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationContractsModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application.Services
{
    using Volo.Abp.Application.Dtos;

    public interface IApplicationService : IRemoteService
    {
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);

        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);

        Task<TEntityDto> CreateAsync(TCreateInput input);

        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);

        Task DeleteAsync(TKey id);
    }
}

namespace Volo.Abp.Application.Dtos
{
    public abstract class EntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    public abstract class CreationAuditedEntityDto<TPrimaryKey> : EntityDto<TPrimaryKey>
    {
        public DateTime CreationTime { get; set; }

        public Guid? CreatorId { get; set; }
    }

    public abstract class AuditedEntityDto<TPrimaryKey> : CreationAuditedEntityDto<TPrimaryKey>
    {
        public DateTime? LastModificationTime { get; set; }

        public Guid? LastModifierId { get; set; }
    }

    public abstract class FullAuditedEntityDto<TPrimaryKey> : AuditedEntityDto<TPrimaryKey>
    {
        public bool IsDeleted { get; set; }

        public DateTime? DeletionTime { get; set; }
    }

    public class ListResultDto<T>
    {
        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }

        public IReadOnlyList<T> Items { get; set; } = [];
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }

        public long TotalCount { get; set; }
    }

    public class LimitedResultRequestDto
    {
        public virtual int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultRequestDto : LimitedResultRequestDto
    {
        public virtual int SkipCount { get; set; }
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public virtual string? Sorting { get; set; }
    }
}
