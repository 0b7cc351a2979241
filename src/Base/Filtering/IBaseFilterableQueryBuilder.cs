using Neo4jClient;
using MiveNo.Data.Access.Base.QueryBuilders;
using System;
using System.Linq.Expressions;

namespace MiveNo.Data.Access.Base.Filtering
{
    /// <summary>
    /// Fluent contract: every filtering method returns the builder so calls chain, and each call
    /// adds to the query in the order it is made.
    /// </summary>
    public interface IBaseFilterableQueryBuilder<T, TResult, TConfiguration> : IQueryBuilder<T, TResult, TConfiguration>
        where TConfiguration : IConfiguration
    {
        /// <summary>
        /// Плохой метод, обязательно укажите узлы, если они не одного типа
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> MatchDependency<TOut>();

        /// <summary>
        /// Смена стратегии фильтрации
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> ChangeFilterStrategy(RelationFilterType relationFilterType);

        /// <summary>
        /// <para>Доп фильтрация результатов запроса с пом Neo4j Client</para>
        /// <para>TIn - извращение на которой я никогда больше не захочу повторить, мне жаль</para>
        /// <para> Если метод сработает несколько раз, то типы элементов будут заменяться, в запросе следует,</para>
        /// <para> за этим следить во избежания исключений. </para>
        /// <para> Работает стабильно с большим количеством комбинаций, но с факапами со стороны нео иногода не успешен.</para>
        /// </summary>
        /// <typeparam name="TIn"> Тип узла, который уже в запросе</typeparam>
        /// <typeparam name="TOut"> Тип узла для фильтрации</typeparam>
        /// <param name="expression">Фильтрующая функция для Where(результат должен быть типом TOut), укажите параметры,
        /// которые указаны в StartsWith, EndsWith или may understand, если не указаны они равны 'start','end'</param>
        /// <param name="start">Ключ узла для сравнения для Where</param>
        /// <param name="end">Ключ(Id) для связки</param>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut>(
            Expression<Func<TIn, bool>>? expression, string? start = null, string? end = null,
            RelationshipDirection relationshipDirection = RelationshipDirection.Outgoing);

        /// <summary>
        /// <para>Доп фильтрация результатов запроса с пом Neo4j Client</para>
        /// <para>TIn - извращение на которой я никогда больше не захочу повторить, мне жаль</para>
        /// <para> Если метод сработает несколько раз, то типы элементов будут заменяться, в запросе следует,</para>
        /// <para> за этим следить во избежания исключений. </para>
        /// <para> Работает стабильно с большим количеством комбинаций, но с факапами со стороны нео иногода не успешен.</para>
        /// </summary>
        /// <typeparam name="TIn"> Тип узла, который уже в запросе</typeparam>
        /// <typeparam name="TOut">Тип узла для фильтрации</typeparam>
        /// <param name="start">Ключ узла для сравнения для Where</param>
        /// <param name="end">Ключ(Id) для связки</param>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut>(
            string? start = null, string? end = null,
            RelationshipDirection relationshipDirection = RelationshipDirection.Outgoing);

        /// <summary>
        /// Only the target node type is given, so the start node and keys are left for the
        /// implementation to choose.
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TOut>();

        /// <summary>
        /// The flag only says whether node context filtering is added; what that filtering is lies
        /// with the implementation.
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TOut>(
            bool includeNodeContextFiltering);

        /// <summary>
        /// <para> Доп фильтрация результатов запроса с пом Neo4j Client, но с таинственным TJoint узлом </para>
        /// <para> TIn - Из чего начинать(то что уже в зудумано)</para>
        /// <para> TOut - Куда завершать(то что хотим получить)</para>
        /// <para> TJoint - Связывающий узел</para>
        /// <para> Если метод сработает несколько раз, то типы элементов будут заменяться, в запросе следует,</para>
        /// <para> за этим следить во избежания исключений. </para>
        /// <para> Работает стабильно с большим количеством комбинаций, но с факапами со стороны нео иногода не успешен.</para>
        /// </summary>
        /// <typeparam name="TIn"> Тип стартового узла(который уже в запросе)</typeparam>
        /// <typeparam name="TOut">Тип конечного узла(который в запросе встретиться)</typeparam>
        /// <typeparam name="TJoint">Тип связывающегося узла( не ясно куда приведет, но будет состоять в пути)</typeparam>
        /// <param name="jointExpression">Ссылка на свойство TJoint по которому фильтровать</param>
        /// <param name="start">Ключ(ссылка) сравнения для TIn</param>
        /// <param name="end">Ключ(ссылка) на что сравнять для TOut</param>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut, TJoint>(
            Expression<Func<TJoint, bool>>? jointExpression = null, string? start = null, string? end = null,
            string? joint = null, RelationshipDirection firstJointRelationshipDirection = RelationshipDirection.Outgoing,
            RelationshipDirection secondJointRelationshipDirection = RelationshipDirection.Outgoing);

        /// <summary>
        /// Метод для фильтрации уже в руках у класса
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByIndicator<TIndicator>()
            where TIndicator : IIndicator;

        /// <summary>
        /// Метод для фильтрации по найденному узлу
        /// </summary>
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByIndicator<TIndicator, TOut>()
            where TIndicator : IIndicator;
    }
}
