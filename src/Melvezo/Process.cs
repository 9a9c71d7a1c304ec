/*
 * Three small static helpers: find a running process by executable path, suppress
 * execution-context flow once, and open a named mutex that may not exist.
 */
using System;
using System.Diagnostics;


namespace Melvezo
{
    public class ProcessEx
    {
        /// <summary>
        /// 実行ファイルのパスが一致するプロセスを探す。見つからなければ null
        /// </summary>
        public static Process FindByExePath( string exePath )
        {
            var procs = Process.GetProcesses();
            for( int i = 0; i < procs.Length; ++i )
            {
                // Exact, case-sensitive path comparison; the first match in GetProcesses order is
                // returned.
                if( procs[ i ].MainModule.FileName == exePath )
                {
					return procs[ i ];
                }
            }
            return null;
        }
    }

    public class ExecutionContextEx
    {
        /// <summary>
        /// ExecutionContext の Flow がまだ抑制されていなければ抑制する。
        /// </summary>
        public static void SuppressFlow()
        {
            // The check is needed because ExecutionContext.SuppressFlow throws when flow is
            // already suppressed.
            if (System.Threading.ExecutionContext.IsFlowSuppressed() == false)
            {
                System.Threading.ExecutionContext.SuppressFlow();
            }
        }
    }

    public class MutexEx
    {
        /// <summary>
        /// Mutex.OpenExisting を使用します。
        /// 指定された名前の Mutex が存在しなければ null が戻る。
        /// </summary>
        public static System.Threading.Mutex OpenExisting(string name)
        {
            try
            {
                // Any exception, not only a missing mutex, becomes null here.
                return System.Threading.Mutex.OpenExisting( name );
            }
            catch( Exception )
            {
                // 相手の Mutex が存在しないということなので、そんな場合は失敗かつ null になってもらう。
                return null;
            }
        }
    }
}
