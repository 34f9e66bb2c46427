namespace CalneDor.Core.Jobs
{
    /// <summary>
    /// Ready has value 0, so an unset JobStatus field reads as Ready.
    /// </summary>
    public enum JobStatus
    {
        /// <summary>Задание готово к запуску.</summary>
        Ready,

        /// <summary>Задание выполняется.</summary>
        Running,

        /// <summary>Задание выполнено успешно.</summary>
        Succeeded,

        /// <summary>Задание выполнение не было завершено и выполнение было прервано пользователем.</summary>
        Canceled,

        /// <summary>Задание выполнено с ошибкой.</summary>
        Failed
    }

    public delegate void JobStatusEventHandler(Job sender, JobStatusInfo statusInfo);

    /// <summary>
    /// Progress is passed as two counts, covered and total, rather than as a ratio.
    /// </summary>
    public delegate void SimpleStatusEventHandler(int progressCovered, int progressTotal);

    public delegate bool SimpleCheckStopEventHandler();
}
