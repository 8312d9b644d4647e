/*
 * Runs ModuleServerApi.AddKanColleStaticResourceFile for one host and path on a new thread, so the
 * caller does not wait for it.
 */
using System;
using System.Threading;
using Android.Content;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    /// <summary>
    /// 静态方法库线程 添加静态资源文件
    /// </summary>
    class StaticMethodThread_AddKanColleStaticResourceFile
    {
        String _host, _path;

        public StaticMethodThread_AddKanColleStaticResourceFile(String host, String path)
        {
            _host = host;
            _path = path;
        }
        /// <summary>
        /// Each call to Start spawns another thread, so calling it twice runs the add twice.
        /// </summary>
        public void Start()
        {
            new Thread(Work).Start();
        }
        private void Work()
        {
            ModuleServerApi.AddKanColleStaticResourceFile(_host, _path);
        }
    }
}
