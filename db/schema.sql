-- Consultas de los clientes del webservice y sus respuestas (PostgreSQL).
CREATE TABLE IF NOT EXISTS fide_ws_client_request (
    id_consulta serial PRIMARY KEY,
    fecha timestamp NOT NULL DEFAULT now(),
    username text, tipo_identificador text, identificador text,
    comienzo text, id_cliente int, nro_consulta_cliente int, respuesta text,
    razon_social text, cuit text, dni text, score text, status text, detalle text,
    remote_address text, country_code text, id_padron int
);

CREATE OR REPLACE FUNCTION FIDE_WS_CLIENT_REQUEST(username text, password text, tipo_identificador text, identificador text)
RETURNS int LANGUAGE sql AS $$
    INSERT INTO fide_ws_client_request (username, tipo_identificador, identificador)
    VALUES (username, tipo_identificador, identificador) RETURNING id_consulta;
$$;

CREATE OR REPLACE FUNCTION FIDE_WS_CLIENT_REQUEST_UPDATE(id_consulta int, comienzo text, id_cliente int, nro_consulta_cliente int,
    respuesta text, razon_social text, cuit text, dni text, score text, status text, detalle text,
    remote_address text, country_code text, id_padron int)
RETURNS void LANGUAGE sql AS $$
    UPDATE fide_ws_client_request r SET comienzo = $2, id_cliente = $3, nro_consulta_cliente = $4, respuesta = $5,
        razon_social = $6, cuit = $7, dni = $8, score = $9, status = $10, detalle = $11,
        remote_address = $12, country_code = $13, id_padron = $14
    WHERE r.id_consulta = $1;
$$;

CREATE OR REPLACE FUNCTION FIDE_WS_CLIENT_ANSWER(id_consulta int)
RETURNS TABLE (id int, razon_social text, cuit text, dni text, score text, status text, detalle text)
LANGUAGE sql AS $$
    SELECT r.id_consulta, r.razon_social, r.cuit, r.dni, r.score, r.status, r.detalle
    FROM fide_ws_client_request r WHERE r.id_consulta = $1;
$$;
