/*
 * Describes a movie with an id, name and rating, and via MetadataType takes its validation rules
 * from the nested MovieMD class: a name is required and the rating must be zero or above. NewMovie
 * builds a blank instance for adding, drawing its id from the same IdGenerator counter that seeds
 * MovieList, so new and seeded movies get distinct ids.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace HelloWorldPlugin2.Models
{
    /// <summary>
    /// MVC模型类Movie，表示电影数据。
    /// </summary>
    [MetadataType(typeof(MovieMD))]
    public class Movie
    {
        /// <summary>
        /// 获取或设置Id属性。
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 获取或设置Name属性。
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 获取或设置Rating属性。
        /// </summary>
        public int Rating { get; set; }

        /// <summary>
        /// 工厂方法，返回一个新的实例，其属性作为添加操作的初始值。
        /// </summary>
        public static Movie NewMovie() 
        { 
            // Each call uses up a counter value even if the movie is never saved.
            return new Movie { Id = IdGenerator.GetId() };
        }

        /// <summary>
        /// 内部类，表示MVC模型类Movie的模型元数据类，提供符合DRY原则的数据验证。
        /// </summary>
        public class MovieMD
        {
            /// <summary>
            /// 获取或设置Name属性。
            /// </summary>
            [DisplayName("名称")]
            [Required(ErrorMessage = "名称不能为空。")]
            public string Name { get; set; }
            /// <summary>
            /// 获取或设置Rating属性。
            /// </summary>
            [DisplayName("评价")]
            [Range(0, int.MaxValue, ErrorMessage = "评价必须大于等于0。")]
            public int Rating { get; set; }
        }
    }

}
