/*
 * Model of an image record, with a converter that turns deserialized JSON items into Image objects
 * in their input order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Telvador
{
    public class Image
    {
        /// <summary>
        /// 镜像ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 镜像名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 镜像提供者
        /// </summary>
        public string Owner { get; set; }

        /// <summary>
        /// 镜像大小
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// 镜像系统类型
        /// </summary>
        public string OsType { get; set; }

        /// <summary>
        /// 镜像公开性
        /// </summary>
        public string Visibility { get; set; }

        /// <summary>
        /// 镜像描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 镜像状态
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 所需最小内存
        /// </summary>
        public int MinRam { get; set; }

        /// <summary>
        /// 所需最小磁盘
        /// </summary>
        public int MinDisk { get; set; }

        /// <summary>
        /// Each element must be a Dictionary&lt;string, object&gt; that holds every key read below;
        /// a missing key or a value of another runtime type throws, and no list is returned. An
        /// empty input gives an empty list.
        /// </summary>
        public static List<Image> GetImageList(ArrayList imageListData)
        {
            var list = new List<Image>();

            for (int index = 0; index < imageListData.Count; index++)
            {
                Dictionary<string, object> dictData = (Dictionary<string, object>)imageListData[index];
                Image image = new Image();

                image.Id = (string)dictData["id"];
                string name = (string)dictData["name"];
                //含有下划线_时，字符串转换有问题，必须将符号_替换为__，之后才能正常转换显示
                name = name.Replace("_", "__");
                // A name such as win_10 becomes win__10; a null name throws at the Replace call.
                image.Name = name;
                image.Owner = (string)dictData["owner"];
                image.Size = (string)dictData["size"];
                image.OsType = (string)dictData["os_type"];
                image.Visibility = (string)dictData["visibility"];
                image.Description = (string)dictData["description"];
                image.Status = (string)dictData["status"];
                // Unboxing needs a boxed int exactly; a number held as another type, such as long
                // or decimal, throws InvalidCastException.
                image.MinRam = (int)dictData["min_ram"];
                image.MinDisk = (int)dictData["min_disk"];

                list.Add(image);

            }

            return list;
        }
    }
}
