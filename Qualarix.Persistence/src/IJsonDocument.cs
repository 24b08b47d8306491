namespace Qualarix.Persistence;

/// <summary>由 <see cref="JsonDocumentStore{T}"/> 保存的文档; 存储在读写时盖上当前格式版本.</summary>
public interface IJsonDocument
{
    int FormatVersion { get; set; }
}
