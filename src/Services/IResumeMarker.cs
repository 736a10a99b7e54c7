namespace DXApplication1.Services
{
    public interface IResumeMarker
    {
        /// <summary>
        /// 写下一条续作请求；成功返 true，失败返 false 并在
        /// <paramref name="failDetail"/> 给出原因。
        /// </summary>
        bool TryWrite(ResumeRequest request, out string failDetail);

        /// <summary>清掉标记。</summary>
        void Clear();
    }

}
