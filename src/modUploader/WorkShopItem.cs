/*
 * A plain data holder with two public string fields and no behaviour.
 */
namespace modUploader
{
    /// <summary>
    /// 模组上传工具写在模组文件夹里的mod.bin（JSON）：模组的标题和简介
    /// </summary>
    public class WorkShopItem
    {
        public string Title;
        public string Des;
    }
}
