/*
 * Generic base for flow-node plugins that owns a typed configuration model, runs a subclass's
 * PluginRun and keeps its output. InitRun is the preparation step: it calls InitPlugin and then
 * publishes a default entry for each declared output to the shared result registry before any real
 * run. Run then calls PluginRun and stores the returned dictionary in LastResults and the returned
 * status in IsSuccess. Run itself does not write to the registry. The registry and context are not
 * serialized, and fall back to ResultRegistry.Debug and ServiceRegistry.Default when unset.
 * GetValue and GetResolve resolve formula bindings through that same registry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PropertyGridLib.Controls;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.Global;
using BelreTo.Logging;

namespace BelreTo.FlowEditor.Plugins
{
    /// <summary>
    /// 插件抽象基类
    /// </summary>
    /// <typeparam name="TModel">配置模型类型</typeparam>
    [Serializable]
    public abstract class BasePlugin<TModel> : IFlowNodePlugin, IDisposable where TModel : BasePluginModel, new()
    {
        // 注入的执行上下文(非序列化)。设置后, DI 服务优先在此解析; 未设置时回退
        // 全局 ServiceRegistry.Default, 保证主项目未注入的路径保持不变。
        [NonSerialized] private IPluginContext _context;

        // ==================== 子类必须实现的方法 ====================

        /// <summary>
        /// 托管线程执行方法(由 PluginRunner 调用)
        /// </summary>
        /// <param name="token">取消令牌, 执行过程中应定期检查并在取消时提前返回</param>
        /// <param name="results">输出结果字典, 供主控/前端读取</param>
        public abstract NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results);

        // ==================== 核心属性 ====================

        /// <summary>
        /// 插件配置模型
        /// </summary>
        public TModel Model { get; protected set; }

        /// <summary>
        /// 获取配置模型（基类视图）
        /// </summary>
        public BasePluginModel GetModel
        {
            get => Model;
            // The cast throws InvalidCastException when given a model of a different subclass;
            // null is accepted and clears Model.
            set => Model = (TModel)value;
        }

        /// <summary>
        /// 由 PluginRunner 绑定的共享结果缓存(序列化时跳过, 执行期重新挂载)
        /// </summary>
        [field: NonSerialized]
        public ResultRegistry Registry { get; set; }

        /// <summary>
        /// 已绑定的 Registry, 否则退化到 ResultRegistry.Debug(单节点调试)
        /// </summary>
        protected ResultRegistry RegistryOrDebug => Registry ?? ResultRegistry.Debug;

        /// <summary>执行上下文: 注入的上下文优先, 否则回退全局 ServiceRegistry.Default。</summary>
        public IPluginContext Context
        {
            get => _context ?? ServiceRegistry.Default;
            set => _context = value;
        }

        /// <summary>从节点执行上下文按契约解析服务(插件的统一取服务入口)。</summary>
        protected T Service<T>() => Context.GetService<T>();

        /// <summary>
        /// 插件执行耗时(毫秒);-1 表示执行异常
        /// </summary>
        public int CostTime { get; protected set; }

        /// <summary>
        /// 最后执行结果缓存
        /// </summary>
        public Dictionary<string, object> LastResults { get; private set; }

        /// <summary>
        /// 分支目标列表 - 用于流程控制
        /// </summary>
        public List<string> BranchTargets { get; protected set; }
        

        /// <summary>
        /// 本次调用是否成功
        /// </summary>
        public NodeRunStatus IsSuccess { get; set; } = NodeRunStatus.NotStarted;

        /// <summary>
        /// 节点是否启用(禁用节点会被流程跳过)
        /// </summary>
        public bool IsEnable { get; set; } = true;

        // ==================== 构造与销毁 ====================

        protected BasePlugin()
        {
            // The new() constraint gives every plugin a default model, so GetModel and Log have a
            // model to read before any configured one is assigned.
            Model = new TModel();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            // After this block Model is null, so members that read Model or GetModel (InitRun,
            // GetValue, Log) should not be called on the disposed instance.
            try
            {
                LastResults?.Clear();
                LastResults = null;
                BranchTargets?.Clear();
                BranchTargets = null;
                Model = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 插件业务初始化（子类可覆盖）
        /// </summary>
        public virtual bool InitPlugin()
        {
            // Returning false from an override does not stop InitRun from publishing defaults; it
            // only adds an Error entry and makes InitRun return false.
            return true;
        }

        /// <summary>
        /// 声明本插件产出的结果字段(含类型), 供 UI 展示与 OpcUa 发布生成节点。
        /// 默认不声明任何字段, 由各插件覆盖返回真实字段。
        /// </summary>
        public virtual List<OutputField> DeclareOutputs() => new List<OutputField>();

        /// <summary>
        /// 初始化运行（预置输出字段）:先调用 InitPlugin 做业务初始化, 再按 DeclareOutputs 为每个字段置初值(值类型取默认值, 其余为 null),
        /// 最后补齐 状态/结果/耗时/模型。异常会被捕获并写入结果。
        /// </summary>
        public bool InitRun()
        {
            var results = new Dictionary<string, object>();
            try
            {
                bool initSuccess = InitPlugin();
                foreach (var field in DeclareOutputs())
                {
                    // Value types get their default and everything else gets null:
                    // OutputField("Count", typeof(int)) yields 0, while typeof(string) or no type
                    // yields null.
                    results[field.Key] = field.ValueType != null && field.ValueType.IsValueType
                        ? Activator.CreateInstance(field.ValueType)
                        : null;
                }
                // These fixed keys are written after the declared fields, so a declared field with
                // the same key is overwritten. The 模型 key holds this plugin instance itself.
                results["状态"] = NodeRunStatus.NotStarted;
                results["结果"] = false;
                results["耗时"] = 0;
                results["模型"] = this;
                if (!initSuccess)
                    results["Error"] = GetModel.FlowName + "插件初始化失败";
                // The entry is published whether or not initialization succeeded, so readers
                // always find this node's keys after InitRun.
                RegistryOrDebug.SetResult(GetModel.FlowId, GetModel.NodeId, GetModel.NodeName, results);
                LastResults = results;
                return initSuccess;
            }
            catch (Exception ex)
            {
                // If the exception comes partway through, results holds only the defaults filled
                // so far plus Error, and the fixed status keys may be missing.
                results["Error"] = GetModel.FlowName + ex.Message;
                RegistryOrDebug.SetResult(GetModel.FlowId, GetModel.NodeId, GetModel.NodeName, results);
                LastResults = results;
                // This path writes only to debug output, unlike Run, which logs through AppLogger.
                System.Diagnostics.Debug.WriteLine($"[InitRun] {GetModel.NodeName}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// 同步运行入口 - 进入 PluginRun 并缓存输出
        /// </summary>
        /// <param name="token">取消令牌</param>
        public NodeRunStatus Run(CancellationToken token)
        {
            // Running is set before PluginRun, so anyone polling IsSuccess during execution sees
            // it in progress.
            IsSuccess = NodeRunStatus.Running;
            NodeRunStatus result;
            try
            {
                result = PluginRun(token, out Dictionary<string, object> ret);
                LastResults = ret;
                IsSuccess = result;
            }
            catch (Exception ex)
            {
                // 异常记入日志，并以只含 Error 的结果替换上次的输出，读取方不会看到旧数据。
                LastResults = new Dictionary<string, object> { ["Error"] = Model?.FlowName + ex.Message };
                AppLogger.Error($"插件运行异常: {Model?.NodeName}", ex, "BasePlugin");
                IsSuccess = NodeRunStatus.Failed;
                result = NodeRunStatus.Failed;
            }
            return result;
        }

        // ==================== 公共工具方法 ====================

        /// <summary>
        /// 获取公式绑定的字段值(支持直接值/公式/服务三种绑定)
        /// </summary>
        public T GetValue<T>(FormulaBound<T> formula)
        {
            // A null binding gives default(T), for example 0 for int.
            if (formula == null) return default;

            object resolvedValue = RegistryOrDebug.ResolveFormula(GetModel.FlowId, formula.Formula);
            // A null or empty-string resolution falls back to the literal formula.Value. For
            // example, a blank formula resolving to "" returns the configured value.
            if (resolvedValue == null || resolvedValue.ToString() == "")
                return formula.Value;

            // Interface types are treated as service bindings: no conversion is tried, and an
            // object that does not implement T yields default instead of throwing.
            if (typeof(T).IsInterface)
                return resolvedValue is T service ? service : default;

            // For example, a resolved "42" with T = int becomes 42; a value that cannot be
            // converted throws to the caller.
            return (T)Convert.ChangeType(resolvedValue, typeof(T));
        }

        /// <summary>
        /// 获取公式解析后的原始值(不做类型转换)
        /// </summary>
        public object GetResolve(FormulaBound<object> formula)
        {
            if (formula == null) return null;
            // Uses the same fallback rule as GetValue but returns the resolved object with its
            // runtime type unchanged.
            object resolvedValue = RegistryOrDebug.ResolveFormula(GetModel.FlowId, formula.Formula);
            if (resolvedValue == null || resolvedValue.ToString() == "")
                return formula.Value;
            return resolvedValue;
        }

        // ==================== 日志拓展方法 ====================

        /// <summary>
        /// 按配置写日志 - 委托给全局 <see cref="PluginLogger"/>
        /// </summary>
        public void Log(int level, string message, LogLevel category = LogLevel.Info)
            => PluginLogger.Log(Model.FlowName, Model.NodeName,
                Model.StoreVerbosity, Model.DisplayVerbosity, level, message, category);
    }
}
