-- Sample data for the SQL Server stand-in: one faculty, three cycles, four teachers, eight students,
-- enrollments on several dates and hours (one at the moment the data is loaded, so today's list has it), final and partial grades, and title (type 3) and
-- regularization (type 4) requests in March (3) and June (6).

INSERT INTO dbo.Facultad (id_dependencia, nombre, Logotipo, parcialesxmateria) VALUES ('015', 'Facultad del Hábitat-Campus Centro', NULL, 3);

INSERT INTO dbo.Profesores (rpe_profesor, apellido_paterno, apellido_materno, nombre) VALUES
(1001, 'García', 'López', 'Ana'),
(1002, 'Núñez', 'Pérez', 'Bruno'),
(1003, 'Ortiz', 'Ramos', 'Carla'),
(1004, 'Ávila', 'Soto', 'Diego');

-- 1002 has the same address twice; 1003 has none that is valid.
INSERT INTO dbo.ProfesoresDatosParticulares (rpe_profesor, email_jalvivio, email) VALUES
(1001, 'ana.garcia@escuela.example', 'ana.personal@correo.example'),
(1002, 'bruno.nunez@escuela.example', ' bruno.nunez@escuela.example '),
(1003, '', 'sin correo'),
(1004, 'diego.avila@escuela.example', NULL);

INSERT INTO dbo.Materias (clave_materia, clave_habitat, nombre) VALUES
(101, 'HAB-101', 'Diseño Básico'),
(102, 'HAB-102', 'Geometría Descriptiva'),
(103, 'HAB-103', 'Historia del Arte'),
(75501, 'ING-1', 'Inglés I');

INSERT INTO dbo.ProfesoresMateriasHorario (clave_ciclo_escolar, periodo, clave_materia, clave_grupo, rpe_profesor, clave_materia_estatus) VALUES
('2024-2025', 'S2', 101, '01', 1001, 1),
('2024-2025', 'S2', 101, '02', 1002, 1),
('2024-2025', 'S2', 102, '01', 1002, 2),
('2024-2025', 'S2', 103, '02', 1003, 1),
('2024-2025', 'S2', 75501, '01', 1004, 1),
('2024-2025', 'S1', 101, '01', 1001, 1),
('2023-2024', 'S2', 102, '01', 1002, 1);

INSERT INTO dbo.Alumnos (clave_unica, apellido_paterno, apellido_materno, nombre, email_jalvivio, email) VALUES
(1, 'Barrios', 'Cruz', 'Elena', 'a1@alumnos.escuela.example', 'elena@correo.example'),
(2, 'Castro', 'Díaz', 'Fernando', 'a2@alumnos.escuela.example', ''),
(3, 'Delgado', 'Estrada', 'Gloria', 'a3@alumnos.escuela.example', 'gloria@correo.example'),
(4, 'Espinoza', 'Flores', 'Hugo', 'a4@alumnos.escuela.example', ''),
(5, 'Fuentes', 'Gómez', 'Irene', 'a5@alumnos.escuela.example', 'irene@correo.example'),
(6, 'Guerra', 'Hernández', 'Jorge', 'a6@alumnos.escuela.example', ''),
(7, 'Ibarra', 'Juárez', 'Karla', 'a7@alumnos.escuela.example', ''),
(8, 'Luna', 'Mendoza', 'Luis', 'a8@alumnos.escuela.example', '');

INSERT INTO dbo.AlumnosInscripciones (clave_unica, clave_ciclo_escolar, periodo, clave_materia, clave_grupo, fecha_inscripcion) VALUES
(1, '2024-2025', 'S2', 101, '01', '2025-01-10 09:00'),
(2, '2024-2025', 'S2', 101, '01', '2025-01-10 09:30'),
(3, '2024-2025', 'S2', 101, '01', '2025-02-03 14:30'),
(7, '2024-2025', 'S2', 101, '02', '2025-01-10 10:00'),
(8, '2024-2025', 'S2', 101, '02', '2025-01-10 10:00'),
(6, '2024-2025', 'S2', 101, '02', CURRENT_TIMESTAMP),
(1, '2024-2025', 'S2', 102, '01', '2025-01-12 10:00'),
(4, '2024-2025', 'S2', 102, '01', '2025-02-04 08:15'),
(2, '2024-2025', 'S2', 103, '02', '2025-01-11 12:00'),
(5, '2024-2025', 'S2', 103, '02', '2025-02-05 16:00'),
(3, '2024-2025', 'S2', 75501, '01', '2025-02-03 15:00'),
(6, '2024-2025', 'S2', 75501, '01', '2025-01-15 11:00'),
(1, '2024-2025', 'S1', 101, '01', '2024-08-12 09:00'),
(4, '2023-2024', 'S2', 102, '01', '2024-01-15 09:00');

-- Ordinario grades: group 101-02 is complete; student 5's grade in 103 is not active.
INSERT INTO dbo.Kardex (clave_unica, clave_materia, clave_ciclo_escolar, periodo, clave_tipo_examen, mesregularizacion, calificacion, activo) VALUES
(1, 101, '2024-2025', 'S2', 1, NULL, '9', 1),
(2, 101, '2024-2025', 'S2', 1, NULL, ' ', 1),
(7, 101, '2024-2025', 'S2', 1, NULL, '8', 1),
(8, 101, '2024-2025', 'S2', 1, NULL, '10', 1),
(6, 101, '2024-2025', 'S2', 1, NULL, '9', 1),
(4, 102, '2024-2025', 'S2', 1, NULL, '7', NULL),
(5, 103, '2024-2025', 'S2', 1, NULL, '6', 0),
(6, 75501, '2024-2025', 'S2', 1, NULL, '8', 1),
(4, 101, '2024-2025', 'S2', 3, '3', '8', 1);

INSERT INTO dbo.Kardex_PagosPendientes (clave_unica, clave_materia, clave_ciclo_escolar, periodo, clave_tipo_examen, mesregularizacion, calificacion, activo) VALUES
(8, 102, '2024-2025', 'S2', 4, '3', '7', 1);

INSERT INTO dbo.CalificacionesParciales (clave_unica, clave_materia, clave_grupo, clave_ciclo_escolar, periodo, parcial, calificacion) VALUES
(1, 101, '01', '2024-2025', 'S2', 1, '8'),
(2, 101, '01', '2024-2025', 'S2', 1, '9'),
(1, 102, '01', '2024-2025', 'S2', 1, '7'),
(4, 102, '01', '2024-2025', 'S2', 1, ''),
(7, 101, '02', '2024-2025', 'S2', 1, '9'),
(8, 101, '02', '2024-2025', 'S2', 1, '8'),
(6, 101, '02', '2024-2025', 'S2', 1, '7'),
(3, 75501, '01', '2024-2025', 'S2', 1, '9');

INSERT INTO dbo.AlumnosExamenes (clave_unica, clave_ciclo_escolar, periodo, clave_materia, clave_grupo, rpe_profesor, clave_tipo_examen, mes, id_tipo_modalidad) VALUES
(2, '2024-2025', 'S2', 101, '01', 1001, 2, NULL, 1),
(4, '2024-2025', 'S2', 101, 'T1', 1001, 3, '3', 1),
(5, '2024-2025', 'S2', 101, 'T1', 1001, 3, '3', 1),
(6, '2024-2025', 'S2', 102, 'T1', 1002, 3, '3', 1),
(7, '2024-2025', 'S2', 103, 'T2', 1003, 3, '6', 1),
(3, '2024-2025', 'S2', 102, 'R1', 1002, 4, '3', 1),
(8, '2024-2025', 'S2', 102, 'R1', 1002, 4, '3', 1),
(1, '2024-2025', 'S2', 103, 'R2', 1003, 4, '6', 1);

INSERT INTO dbo.GruposExamenes (clave_ciclo_escolar, periodo, mes, clave_tipo_examen, clave_materia, clave_grupo, rpe_profesor, fecha_examen, clave_salon) VALUES
('2024-2025', 'S2', 3, 3, 101, 'T1', 1001, '2025-03-20 10:00', 'A-12');
