-- Schema of the school-services database (SQL Server, dbo) that EnvioCorreos_ProfFaltanCalifs reads:
-- every table and column its queries use, and the two stored procedures of the pending-grades query.

CREATE TABLE dbo.Facultad (
    id_dependencia VARCHAR(3) NOT NULL PRIMARY KEY,
    nombre VARCHAR(150) NOT NULL,
    Logotipo VARBINARY(MAX) NULL,
    parcialesxmateria INT NULL
);

CREATE TABLE dbo.Profesores (
    rpe_profesor INT NOT NULL PRIMARY KEY,
    apellido_paterno VARCHAR(50) NULL,
    apellido_materno VARCHAR(50) NULL,
    nombre VARCHAR(80) NULL
);

CREATE TABLE dbo.ProfesoresDatosParticulares (
    rpe_profesor INT NOT NULL PRIMARY KEY,
    email_jalvivio VARCHAR(100) NULL,
    email VARCHAR(100) NULL
);

CREATE TABLE dbo.Materias (
    clave_materia INT NOT NULL PRIMARY KEY,
    clave_habitat VARCHAR(10) NULL,
    nombre VARCHAR(120) NULL
);

CREATE TABLE dbo.ProfesoresMateriasHorario (
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_materia INT NOT NULL,
    clave_grupo VARCHAR(5) NOT NULL,
    rpe_profesor INT NOT NULL,
    clave_materia_estatus INT NULL
);

CREATE TABLE dbo.Alumnos (
    clave_unica INT NOT NULL PRIMARY KEY,
    apellido_paterno VARCHAR(50) NULL,
    apellido_materno VARCHAR(50) NULL,
    nombre VARCHAR(80) NULL,
    email_jalvivio VARCHAR(100) NULL,
    email VARCHAR(100) NULL
);

CREATE TABLE dbo.AlumnosInscripciones (
    clave_unica INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_materia INT NOT NULL,
    clave_grupo VARCHAR(5) NOT NULL,
    fecha_inscripcion DATETIME NULL
);

CREATE TABLE dbo.AlumnosExamenes (
    clave_unica INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_materia INT NOT NULL,
    clave_grupo VARCHAR(5) NOT NULL,
    rpe_profesor INT NULL,
    clave_tipo_examen INT NOT NULL,
    mes VARCHAR(20) NULL,
    id_tipo_modalidad INT NULL
);

CREATE TABLE dbo.AlumnosPre_Inscripciones (
    clave_unica INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_materia INT NOT NULL,
    id_tipo_modalidad INT NULL,
    clave_materia_revalidacion_normal INT NULL
);

CREATE TABLE dbo.RevalidacionesTemporales (
    clave_unica INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_materia_revalidada INT NOT NULL,
    clave_materia_inscribir INT NOT NULL
);

CREATE TABLE dbo.Kardex (
    clave_unica INT NOT NULL,
    clave_materia INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_tipo_examen INT NOT NULL,
    mesregularizacion VARCHAR(20) NULL,
    calificacion VARCHAR(5) NULL,
    activo BIT NULL
);

CREATE TABLE dbo.Kardex_PagosPendientes (
    clave_unica INT NOT NULL,
    clave_materia INT NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    clave_tipo_examen INT NOT NULL,
    mesregularizacion VARCHAR(20) NULL,
    calificacion VARCHAR(5) NULL,
    activo BIT NULL
);

CREATE TABLE dbo.GruposExamenes (
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    mes NUMERIC(2, 0) NOT NULL,
    clave_tipo_examen INT NOT NULL,
    clave_materia INT NOT NULL,
    clave_grupo VARCHAR(5) NOT NULL,
    rpe_profesor INT NOT NULL,
    fecha_examen DATETIME NULL,
    clave_salon VARCHAR(10) NULL
);

-- Partial-exam grades, one row per student, group and partial.
CREATE TABLE dbo.CalificacionesParciales (
    clave_unica INT NOT NULL,
    clave_materia INT NOT NULL,
    clave_grupo VARCHAR(5) NOT NULL,
    clave_ciclo_escolar VARCHAR(9) NOT NULL,
    periodo VARCHAR(2) NOT NULL,
    parcial INT NOT NULL,
    calificacion VARCHAR(5) NULL
);
GO

-- Groups with students still without a final grade. Ordinario (1) takes the group's enrolled
-- students; Extraordinario (2) and Título (3) take those registered for that exam type. A grade
-- counts when Kardex holds a non-empty, active one for that student, subject, cycle, period and type.
CREATE PROCEDURE dbo.EntregaCalifs_FaltantesFinales
    @ciclo VARCHAR(9),
    @periodo VARCHAR(2),
    @tipo_examen INT,
    @mostrar_ingles BIT
AS
BEGIN
    SET NOCOUNT ON;
    WITH Alumnado AS ( SELECT ai.clave_unica, ai.clave_materia, ai.clave_grupo, pmh.rpe_profesor FROM dbo.AlumnosInscripciones ai INNER JOIN dbo.ProfesoresMateriasHorario pmh ON ai.clave_ciclo_escolar = pmh.clave_ciclo_escolar AND ai.periodo = pmh.periodo AND ai.clave_materia = pmh.clave_materia AND ai.clave_grupo = pmh.clave_grupo WHERE @tipo_examen = 1 AND ai.clave_ciclo_escolar = @ciclo AND ai.periodo = @periodo
        UNION ALL SELECT ae.clave_unica, ae.clave_materia, ae.clave_grupo, ae.rpe_profesor FROM dbo.AlumnosExamenes ae WHERE @tipo_examen <> 1 AND ae.clave_tipo_examen = @tipo_examen AND ae.clave_ciclo_escolar = @ciclo AND ae.periodo = @periodo ),
    Estado AS ( SELECT al.clave_unica, al.clave_materia, al.clave_grupo, al.rpe_profesor, CASE WHEN EXISTS ( SELECT 1 FROM dbo.Kardex k WHERE k.clave_unica = al.clave_unica AND k.clave_materia = al.clave_materia AND k.clave_ciclo_escolar = @ciclo AND k.periodo = @periodo AND k.clave_tipo_examen = @tipo_examen AND ISNULL(k.activo, 1) = 1 AND LTRIM(RTRIM(ISNULL(k.calificacion, ''))) <> '' ) THEN 0 ELSE 1 END AS pendiente FROM Alumnado al WHERE @mostrar_ingles = 1 OR al.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514) )
    SELECT ROW_NUMBER() OVER(ORDER BY p.apellido_paterno, p.apellido_materno, p.nombre, m.nombre, e.clave_grupo) AS id, e.clave_materia, m.clave_habitat, e.clave_grupo, m.nombre AS nombre_materia, e.rpe_profesor, LTRIM(RTRIM(ISNULL(p.apellido_paterno, '') + ' ' + ISNULL(p.apellido_materno, '') + ' ' + ISNULL(p.nombre, ''))) AS nombre_profesor, SUM(e.pendiente) AS numero_de_alumnos, COUNT(DISTINCT e.clave_unica) AS n_inscritos, CAST(CASE @tipo_examen WHEN 1 THEN 'Ordinario' WHEN 2 THEN 'Extraordinario' ELSE 'Título' END AS VARCHAR(40)) AS desc_tipo_examen, @tipo_examen AS tipo_examen
    FROM Estado e INNER JOIN dbo.Profesores p ON e.rpe_profesor = p.rpe_profesor INNER JOIN dbo.Materias m ON e.clave_materia = m.clave_materia
    GROUP BY e.clave_materia, m.clave_habitat, e.clave_grupo, m.nombre, e.rpe_profesor, p.apellido_paterno, p.apellido_materno, p.nombre
    HAVING SUM(e.pendiente) > 0
    ORDER BY nombre_profesor, m.nombre, e.clave_grupo;
END
GO

-- Groups with enrolled students still without a grade for partial @tipo_examen in CalificacionesParciales.
CREATE PROCEDURE dbo.EntregaCalifs_FaltantesParciales
    @ciclo VARCHAR(9),
    @periodo VARCHAR(2),
    @tipo_examen INT,
    @mostrar_ingles BIT
AS
BEGIN
    SET NOCOUNT ON;
    WITH Estado AS ( SELECT ai.clave_unica, ai.clave_materia, ai.clave_grupo, pmh.rpe_profesor, CASE WHEN EXISTS ( SELECT 1 FROM dbo.CalificacionesParciales cp WHERE cp.clave_unica = ai.clave_unica AND cp.clave_materia = ai.clave_materia AND cp.clave_grupo = ai.clave_grupo AND cp.clave_ciclo_escolar = @ciclo AND cp.periodo = @periodo AND cp.parcial = @tipo_examen AND LTRIM(RTRIM(ISNULL(cp.calificacion, ''))) <> '' ) THEN 0 ELSE 1 END AS pendiente FROM dbo.AlumnosInscripciones ai INNER JOIN dbo.ProfesoresMateriasHorario pmh ON ai.clave_ciclo_escolar = pmh.clave_ciclo_escolar AND ai.periodo = pmh.periodo AND ai.clave_materia = pmh.clave_materia AND ai.clave_grupo = pmh.clave_grupo WHERE ai.clave_ciclo_escolar = @ciclo AND ai.periodo = @periodo AND (@mostrar_ingles = 1 OR ai.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514)) )
    SELECT ROW_NUMBER() OVER(ORDER BY p.apellido_paterno, p.apellido_materno, p.nombre, m.nombre, e.clave_grupo) AS id, e.clave_materia, m.clave_habitat, e.clave_grupo, m.nombre AS nombre_materia, e.rpe_profesor, LTRIM(RTRIM(ISNULL(p.apellido_paterno, '') + ' ' + ISNULL(p.apellido_materno, '') + ' ' + ISNULL(p.nombre, ''))) AS nombre_profesor, SUM(e.pendiente) AS numero_de_alumnos, COUNT(DISTINCT e.clave_unica) AS n_inscritos, CAST('Parcial ' + CONVERT(VARCHAR(2), @tipo_examen) AS VARCHAR(40)) AS desc_tipo_examen, @tipo_examen AS tipo_examen
    FROM Estado e INNER JOIN dbo.Profesores p ON e.rpe_profesor = p.rpe_profesor INNER JOIN dbo.Materias m ON e.clave_materia = m.clave_materia
    GROUP BY e.clave_materia, m.clave_habitat, e.clave_grupo, m.nombre, e.rpe_profesor, p.apellido_paterno, p.apellido_materno, p.nombre
    HAVING SUM(e.pendiente) > 0
    ORDER BY nombre_profesor, m.nombre, e.clave_grupo;
END
GO
