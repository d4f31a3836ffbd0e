using System;
using System.Security.Cryptography;
using System.Text;

namespace BelreTo
{
    public static class GuidGenerator
    {
        /// <summary>同一文本总得到同一 Guid（文本 UTF-8 字节的 MD5）。</summary>
        public static Guid GenerateGuidFromValue(string value)
            => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value ?? "")));
    }
}
